using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace ControlCenter
{
	/// <summary>
	/// Shows the current page of the DataSource it gets as DataContext.
	/// </summary>
	public class Content : ContentControl
	{
		public Content()
		{
			Focusable = false;
			DataContextChanged += OnDataContextChanged;
		}

		void OnDataContextChanged( object sender, DependencyPropertyChangedEventArgs e )
		{
			DataSource ds = e.OldValue as DataSource;
			if ( ds != null )
				ds.PropertyChanged -= OnDataSourceChanged;

			ds = e.NewValue as DataSource;
			if ( ds != null )
			{
				ds.PropertyChanged += OnDataSourceChanged;
				ShowPage( ds );
			}
		}

		void OnDataSourceChanged( object sender, PropertyChangedEventArgs e )
		{
			if ( e.PropertyName == "CurrentPage" )
				ShowPage( (DataSource)sender );
		}

		void ShowPage( DataSource ds )
		{
			// pages come as proxies; the page itself is the element shown
			Content = ProxyPage.NoProxy( ds.CurrentPage );
		}
	}
}
