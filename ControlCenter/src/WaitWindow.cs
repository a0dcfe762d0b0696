using System;
using System.ComponentModel;
using System.Runtime.ExceptionServices;
using System.Windows;
using System.Windows.Controls;

namespace ControlCenter
{
	/// <summary>
	/// A "please wait" window that runs work on a BackgroundWorker. While it is shown modally the
	/// UI keeps pumping, so the work may still call into the dispatcher.
	/// </summary>
	public class WaitWindow : Window
	{
		BackgroundWorker _worker;
		RunWorkerCompletedEventHandler _done;
		bool _shown;

		public WaitWindow()
		{
			WindowStyle = WindowStyle.None;
			ResizeMode = ResizeMode.NoResize;
			SizeToContent = SizeToContent.WidthAndHeight;
			ShowInTaskbar = false;
			WindowStartupLocation = WindowStartupLocation.CenterOwner;

			TextBlock text = new TextBlock();
			text.Text = InfraTools.GetString("PleaseWait");
			text.Margin = new Thickness(24);
			Content = text;

			// The window stays until the work ends.
			Closing += delegate(object sender, CancelEventArgs e) { e.Cancel = IsBusy; };
		}

		public bool IsBusy
		{
			get { return _worker != null && _worker.IsBusy; }
		}

		/// <summary>
		/// Runs the work and returns at once; done is called on this thread when it ends.
		/// </summary>
		public void StartWork(DoWorkEventHandler work, RunWorkerCompletedEventHandler done, object argument)
		{
			_done = done;
			_worker = new BackgroundWorker();
			_worker.DoWork += work;
			_worker.RunWorkerCompleted += OnWorkCompleted;
			_worker.RunWorkerAsync(argument);
		}

		/// <summary>
		/// Shows the window modally until the started work has ended.
		/// </summary>
		public void Wait()
		{
			if(IsBusy)
			{
				// The completion is posted to this thread, so it arrives once the dialog runs.
				_shown = true;
				ShowDialog();
			}
		}

		/// <summary>
		/// Runs the work behind the modal window; returns after done has run.
		/// </summary>
		public void Wait(DoWorkEventHandler work, RunWorkerCompletedEventHandler done)
		{
			StartWork(work, done, null);
			Wait();
		}

		/// <summary>
		/// Blocks until the work ends. Without a completion handler the work's exception is
		/// rethrown to the caller.
		/// </summary>
		public static void WaitFor(DoWorkEventHandler work, RunWorkerCompletedEventHandler done)
		{
			WaitWindow window = new WaitWindow();
			Window main = Application.Current != null ? Application.Current.MainWindow : null;
			if(main != null && main.IsVisible)
				window.Owner = main;
			else
				window.WindowStartupLocation = WindowStartupLocation.CenterScreen;

			Exception error = null;
			window.Wait(work, delegate(object sender, RunWorkerCompletedEventArgs e)
			{
				error = e.Error;
				if(done != null)
					done(sender, e);
			});

			if(error != null && done == null)
				ExceptionDispatchInfo.Capture(error).Throw();
		}

		void OnWorkCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			if(_shown)
			{
				_shown = false;
				Close();
			}
			if(_done != null)
				_done(this, e);
		}
	}
}
