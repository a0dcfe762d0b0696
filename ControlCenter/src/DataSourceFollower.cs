using System;
using System.ComponentModel;
using System.Windows;

namespace ControlCenter
{
	/// <summary>
	/// Lets a control of the main window follow the DataSource it gets as DataContext: the refresh
	/// runs when the DataSource is set and whenever one of the named properties changes.
	/// </summary>
	static class DataSourceFollower
	{
		public static void Follow( FrameworkElement element, Action<DataSource> refresh, params string[] properties )
		{
			PropertyChangedEventHandler changed = delegate( object sender, PropertyChangedEventArgs e )
			{
				if ( Array.IndexOf( properties, e.PropertyName ) >= 0 )
					refresh( (DataSource)sender );
			};

			element.DataContextChanged += delegate( object sender, DependencyPropertyChangedEventArgs e )
			{
				DataSource ds = e.OldValue as DataSource;
				if ( ds != null )
					ds.PropertyChanged -= changed;

				ds = e.NewValue as DataSource;
				if ( ds != null )
				{
					ds.PropertyChanged += changed;
					refresh( ds );
				}
			};
		}
	}
}
