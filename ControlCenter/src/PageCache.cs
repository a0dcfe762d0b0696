/*
 * Keeps a per-page cache of UI pages that live in several assemblies, and fills it in the
 * background after startup. A static table maps each page id to its name id, assembly and
 * availability, and a static registry holds one AssemblySource per known assembly. A
 * BackgroundWorker enumerates the assemblies off the GUI thread and queues their pages by preload
 * type. Pages are then built on the GUI thread through the dispatcher. Pages flagged for no-sensor
 * preload wait until the current page no longer uses the sensor, and PreloadCompleted is raised
 * only after that second pass ends. Callers can request priority pages, pause the preload, or
 * fetch a page synchronously.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.ComponentModel;
using System.Reflection;
using System.Windows.Threading;

namespace ControlCenter
{
	public class PageCache
	{
		#region COMPILED PAGE SOURCES

		public class AssemblyInfo
		{
			static public string GetLongAssemblyName(AssemblyType assemblyType)
			{
				switch (assemblyType)
				{
					// Returns the full display name, which Assembly.Load receives and which is
					// compared against Assembly.FullName; any enum value without a case throws
					// NotSupportedException.
					case PageCache.AssemblyInfo.AssemblyType.ctlcntrv: return "ctlcntrv, Version=0.0.0.0, Culture=neutral, PublicKeyToken=null";
					case PageCache.AssemblyInfo.AssemblyType.apwdbank: return "apwdbank, Version=1.1.0.0, Culture=neutral, PublicKeyToken=null";
					case PageCache.AssemblyInfo.AssemblyType.aspwdgen: return "aspwdgen, Version=1.1.0.0, Culture=neutral, PublicKeyToken=null";
					case PageCache.AssemblyInfo.AssemblyType.aotp: return "aotp, Version=1.1.0.0, Culture=neutral, PublicKeyToken=null";
					case PageCache.AssemblyInfo.AssemblyType.aewallet: return "aewallet, Version=1.1.0.0, Culture=neutral, PublicKeyToken=null";
					case PageCache.AssemblyInfo.AssemblyType.aalaunch: return "aalaunch, Version=1.1.0.0, Culture=neutral, PublicKeyToken=null";
					case PageCache.AssemblyInfo.AssemblyType.asafe: return "asafe, Version=1.1.0.0, Culture=neutral, PublicKeyToken=null";
					default: throw new NotSupportedException(assemblyType.ToString());
				}
			}

			static public string GetShortAssemblyName(AssemblyType assemblyType)
			{
				// The enum member name itself; AssemblySource builds its visibility policy key
				// from it.
				return assemblyType.ToString();
			}

			#region CONSTRUCTION

			public enum AssemblyType : int { ctlcntrv, apwdbank, aspwdgen, aotp, aewallet, aalaunch, asafe };

			#endregion
		}

		public class CompiledPageRecord
		{
			private string _pageId, _pageNameId;
			private AssemblyInfo.AssemblyType _assemblyType;
			private bool _isAlwaysAvailable;

			#region PROPERTIES

			public bool IsAlwaysAvailable { get { return _isAlwaysAvailable; } }

			public string PageId { get { return _pageId; } }

			public string PageNameId { get { return _pageNameId; } }

			public AssemblyInfo.AssemblyType KnownAssembly { get { return _assemblyType; } }

			#endregion

			#region CONSTRUCTION

			public CompiledPageRecord(string pageId, string pageNameId, AssemblyInfo.AssemblyType assemblyType, bool isAlwaysAvailable)
			{
				_pageId = pageId;
				_pageNameId = pageNameId;
				_assemblyType = assemblyType;
				_isAlwaysAvailable = isAlwaysAvailable;
			}

			#endregion
		}

		/// <summary>
		/// Filled once by the static constructor and only read afterwards; keyed by page id.
		/// </summary>
		static Dictionary<string, CompiledPageRecord> _compiledInfo = new Dictionary<string, CompiledPageRecord>(64);
		/// <summary>
		/// One source per known assembly; the first one registered wins, either from the PageCache
		/// constructor or lazily from GetAssemblySource.
		/// </summary>
		static Dictionary<AssemblyInfo.AssemblyType, AssemblySource> _assemblySources = new Dictionary<AssemblyInfo.AssemblyType, AssemblySource>(8);

		static void AddInfo(AssemblyInfo.AssemblyType assembly, string[,] pages, bool isAlwaysAvailable)
		{
			// Column 0 of each row is the page id and column 1 its name id; a page id that is
			// already registered makes Dictionary.Add throw, which fails the type initializer.
			for (int i = 0; i < pages.GetLength(0); i++)
				_compiledInfo.Add(pages[i, 0], new CompiledPageRecord(pages[i, 0], pages[i, 1], assembly, isAlwaysAvailable));
		}

		static void AddInfo(AssemblyInfo.AssemblyType assembly, string[,] alwaysAvailablePages, string[,] otherPages)
		{
			// Pages in the first array are marked always available, pages in the second are not.
			AddInfo(assembly, alwaysAvailablePages, true);
			AddInfo(assembly, otherPages, false);
		}

		static PageCache()
		{
			string[,] startupPages =
			{
				{"AccountOperations", "AccountOp"},
				{"Applications", "Applications"},
				{"AuthentifyPage", "Authentify"},
				{"BackupPassword", "BackupPassword"},
				{"Biomenu", "Biomenu"},
				{"BiometrySettings", "BiometrySettings"},
				{"EnrollmentType", "DeviceSelect"},
				{"EnrollPage", "Authentify"},
				{"Eula", "Eula"},
				{"Export", "Export"},
				{"HandsPage", "Hands"},
				{"Help", "Help"},
				{"HelpAbout", "About"},
				{"HelpHelp", "HelpH"},
				{"HelpProductTour", "Tour"},
				{"HelpTutorial", "Tutorial"},
				{"Identity", "Identity"},
				{"Logon", "Logon"},
				{"Policies", "Policies"},
				{"SelectSkin", "SelectSkin"},
				{"SelectUser", "SelectUser"},
				{"Settings", "Settings"},
				{"SettingsAdvanced", "SettingsAdvanced"},
				{"Sound", "Sound"},
				{"StartPage", "Start"},
				{"Status", "Status"},
				{"Update", "UpdateName"},
				{"Welcome", "Welcome"},
				{"LogonAnimation", "LogonAnimation"},
				{"Verisign", "Verisign"},
				{"AppStore", "AppStore"},
				{"Practice", "Practice"},
				{"WhereAre", "WhereAre"},
				{"SwipeGood", "SwipeGood"},
				{"SwipeBad", "SwipeBad"},
				{"Congratulation", "Congratulation"},
			};
			string[,] hiddenStartupPages =
			{
				{"DeviceLock", "DeviceLock"},
				{"LicensePage", "License"},
				{"Multifactor", "MultiFactor"},
				{"Scrolling", "Scrolling"},
				{"TBXPassword", "TBXPassword"},
				{"TBXSettings", "StorageInspector"},
				{"TPM", "TPMPage"},
				{"W7Logon", "Logon"}
			};

			// Page ids must be unique across every assembly, because all of them share
			// _compiledInfo.
			AddInfo(AssemblyInfo.AssemblyType.ctlcntrv, startupPages, hiddenStartupPages);

			string[,] passwordBankPages =
			{
				{"PbMain", "PbMainName"},
				{"PasswordBank", "PbManageName"},
				{"PasswordBankAnimation", "PasswordBankAnimation"},
				{"PasswordBankRegistration", "PbRegistrationName"},
			};
			string[,] hiddenPasswordBankPages =
			{
				{"PasswordBankSettings", "PbSettingsName"}
			};

			AddInfo(AssemblyInfo.AssemblyType.apwdbank, passwordBankPages, hiddenPasswordBankPages);

			string[,] passwordGeneratorPages =
			{
				{"SpgMain", "SpgMainName"},
				{"SPwdGen", "SpgGeneratorName"},
				{"SpgPasswords", "SpgPasswordsName"},
			};

			AddInfo(AssemblyInfo.AssemblyType.aspwdgen, passwordGeneratorPages, true);

			string[,] otpPages =
			{
				{"OtpMain", "OtpMainName"},
				{"Otp", "OtpManageName"},
				{"OtpGenerator", "OtpGeneratorName"},
				{"OtpImport", "OtpImportName"},
			};

			AddInfo(AssemblyInfo.AssemblyType.aotp, otpPages, true);

			string[,] eWalletPages =
			{
				{"EWallet", "EWalletName"},
				{"EWalletDetails", "EWalletDetails"},
			};

			AddInfo(AssemblyInfo.AssemblyType.aewallet, eWalletPages, true);

			string[,] appLauncherPages =
			{
				{"AppLauncherAnimation", "AppLauncherAnimation"},
				{"AppLauncher", "ApplicationLauncher"},
			};

			AddInfo(AssemblyInfo.AssemblyType.aalaunch, appLauncherPages, true);

			string[,] personalSafePages =
			{
				{"Encrypted", "Encrypted"},
				{"FileSafe", "FileSafe"},
				{"FileSafeAnimation", "FileSafeAnimation"},
				{"PersonalSafe", "PersonalSafeM"},
			};

			AddInfo(AssemblyInfo.AssemblyType.asafe, personalSafePages, true);
		}

		#endregion

		#region PAGE SOURCE

		// Assembly info -----------------------------------------
		public class AssemblySource
		{
			// Page filtering mechanism -----------------------------------
			public class PageFilter
			{
				/// <summary>
				/// NoLoad hides a page entirely, NoPreload loads it only on demand, PriorityPreload
				/// puts it in the requested queue, and NoSensorPreload defers it until no sensor
				/// page is shown.
				/// </summary>
				public enum PreloadType { NoLoad, NoPreload, StandardPreload, PriorityPreload, NoSensorPreload };

				PreloadType _defaultPreload;
				/// <summary>
				/// Per-page overrides of _defaultPreload, keyed by type name.
				/// </summary>
				Dictionary<string, PreloadType> _pageFilter;

				#region CONSTRUCTION

				public PageFilter( PreloadType defaultPreload )
				{
					_defaultPreload = defaultPreload;
					_pageFilter = new Dictionary<string, PreloadType>( 8 );
				}

				public PageFilter( PreloadType defaultPreload, PreloadType otherPreload, string[] otherPages )
				{
					_defaultPreload = defaultPreload;
					_pageFilter = new Dictionary<string, PreloadType>( otherPages.Length + 8 );

					foreach ( string s in otherPages )
						AddItem( s, otherPreload );
				}

				/// <summary>
				/// For example, CreateStandardWithSomeNoSensor("A") gives NoSensorPreload for "A"
				/// and StandardPreload for every other page.
				/// </summary>
				static public PageFilter CreateStandardWithSomeNoSensor( params string[] noSensorPages )
				{
					return new PageFilter( PreloadType.StandardPreload, PreloadType.NoSensorPreload, noSensorPages );
				}

				#endregion

				#region PUBLIC INTERFACE

				public void AddItem( string pageId, PreloadType preloadType )
				{
					// Throws if the page id already has an override.
					_pageFilter.Add( pageId, preloadType );
				}

				public PreloadType GetPreloadType( string pageId )
				{
					PreloadType result;
					if ( _pageFilter.TryGetValue( pageId, out result ) )
						return result;
					return _defaultPreload;
				}

				#endregion
			}

			#region STATIC VARIABLES

			/// <summary>
			/// Captured once so that a source for the running assembly reuses it instead of calling
			/// Assembly.Load.
			/// </summary>
			static Assembly _executingAssembly;

			static AssemblySource()
			{
				_executingAssembly = Assembly.GetExecutingAssembly();
			}

			#endregion
			#region INSTANCE VARIABLES

			Assembly _assembly;
			Nullable<AssemblyInfo.AssemblyType> _knownAssembly;

			string _assemblyName, _shortAssemblyName;

			Dictionary<string, Type> _assemblyTypes;
			Dictionary<string, PageRecord> _assemblyPages;
			/// <summary>
			/// Strings can only be loaded with GUI access, so a background scan leaves this false
			/// and IsLoaded stays false until a GUI-thread Load.
			/// </summary>
			bool _stringsLoaded;

			PageFilter _pageFilter;
			#endregion

			#region PROPERTIES

			public bool IsLoaded { get { return _assembly != null && _assemblyTypes != null && _stringsLoaded; } }

			/// <summary>
			/// Sources built from an Assembly have no short name and are never hidden; otherwise a
			/// user policy "Asm&lt;name&gt;Show" of 0 hides them, and it defaults to 1.
			/// </summary>
			public bool IsHidden { get { return !string.IsNullOrEmpty( _shortAssemblyName ) && InfraTools.GetUserPolicy<int>( "Asm" + _shortAssemblyName + "Show", 1 ) == 0; } }

			public Nullable<AssemblyInfo.AssemblyType> KnownAssembly { get { return _knownAssembly; } }

			public Assembly LoadedAssembly { get { return _assembly; } }

			#endregion

			#region CONSTRUCTION

			public AssemblySource( AssemblyInfo.AssemblyType knownAssembly, PageFilter pageFilter )
			{
				_knownAssembly = knownAssembly;
				_assemblyName = AssemblyInfo.GetLongAssemblyName( knownAssembly );
				_shortAssemblyName = AssemblyInfo.GetShortAssemblyName( knownAssembly );
				_pageFilter = pageFilter;

				// Matches by full display name, version included.
				if ( _executingAssembly.FullName == _assemblyName )
					_assembly = _executingAssembly;
			}

			public AssemblySource( Assembly assembly, PageFilter pageFilter )
			{
				_knownAssembly = null;
				_assembly = assembly;
				_pageFilter = pageFilter;
			}

			#endregion

			#region FRIENDLY

			public Dictionary<string, PageRecord> EnumeratePages( bool canTouchGui )
			{
				Load( canTouchGui );
				return _assemblyPages;
			}

			public Type GetPageType( string pageId, bool canTouchGui )
			{
				Load( canTouchGui );
				// Throws KeyNotFoundException for a page id that the scan did not register.
				return _assemblyTypes[pageId];
			}

			public PageFilter.PreloadType GetPagePreloadType( string pageId )
			{
				// A source without a filter preloads every page in the standard way.
				if ( _pageFilter == null )
					return PageFilter.PreloadType.StandardPreload;
				else
					return _pageFilter.GetPreloadType( pageId );
			}

			#endregion

			#region PUBLIC

			public void LoadStrings()
			{
				LoadAssemblyAndStrings( true );
			}

			#endregion

			#region PRIVATE

			private bool LoadAssemblyAndStrings( bool canTouchGui )
			{
				// Returns false only when everything is done, which tells Load to skip the type
				// scan; true means some work remained.
				if ( IsLoaded )
					return false;

				LoadAssembly();

				if ( !_stringsLoaded && canTouchGui )
				{
					InfraTools.LoadStringsFromAssembly( _assembly );
					_stringsLoaded = true;
				}

				return true;
			}

			public void Load( bool canTouchGui )
			{
				// The GUI thread and the preloader may load the same source at once: one of them
				// scans the types while the other waits.
				lock ( this )
				{
					// Example: a background Load(false) loads the assembly and scans types but not
					// strings; a later Load(true) loads the strings, and the type scan is skipped
					// because the dictionaries already exist.
					if ( !LoadAssemblyAndStrings( canTouchGui ) )
						return;

					if ( _assemblyTypes == null || _assemblyPages == null )
					{
						Type[] types = _assembly.GetTypes();

						_assemblyTypes = new Dictionary<string, Type>( types.Length );
						_assemblyPages = new Dictionary<string, PageRecord>( types.Length );

						// Assemblies other than the one named for ctlcntrv keep ProxyPage and
						// DefaultPage types; in that assembly those two are skipped.
						bool isOtherAssembly = _assembly.FullName != AssemblyInfo.GetLongAssemblyName( AssemblyInfo.AssemblyType.ctlcntrv );

						foreach ( Type t in types )
						{
							// The interface is looked up by full name, and the dictionaries are
							// keyed by the short type name.
							if ( t.GetInterface( "ControlCenter.IPage" ) != null &&
								 ( _pageFilter == null || _pageFilter.GetPreloadType( t.Name ) != PageFilter.PreloadType.NoLoad ) &&
								 ( isOtherAssembly || ( t.Name != "ProxyPage" && t.Name != "DefaultPage" ) ) )
							{
								_assemblyTypes.Add( t.Name, t );

								// CreateRecord returns null for pages missing from the compiled
								// table, hidden ones and NoLoad ones, so _assemblyPages can hold
								// fewer entries than _assemblyTypes.
								PageRecord rec = CreateRecord( t.Name );

								if ( rec != null )
									_assemblyPages.Add( rec.PageId, rec );
							}
						}
					}
				}
			}

			/// <summary>
			/// Any exception from Assembly.Load counts as absent; a source built from an Assembly
			/// object always reports true.
			/// </summary>
			public bool TestPresence()
			{
				try
				{
					LoadAssembly();
					return true;
				}
				catch ( Exception )
				{
				}
				return false;
			}

			private void LoadAssembly()
			{
				if ( _assembly == null )
				{
					_assembly = Assembly.Load( new AssemblyName( _assemblyName ) );
				}
			}

			#endregion
		}

		public class PageRecord : CompiledPageRecord
		{
			#region VARIABLES

			IPage _page;
			AssemblySource _assemblySource;

			#endregion
			#region PROPERTIES

			/// <summary>
			/// A page is hidden when its own policy "&lt;PageId&gt;Show" is 0 or when its assembly
			/// source is hidden.
			/// </summary>
			public bool IsHidden { get { return ( InfraTools.GetUserPolicy<int>( PageId + "Show", 1 ) == 0 ) || _assemblySource.IsHidden; } }

			/// <summary>
			/// May load the assembly as a side effect.
			/// </summary>
			public bool IsAssemblySourcePresent { get { return _assemblySource.TestPresence(); } }

			public IPage Page { get { return _page; } }

			public AssemblySource.PageFilter.PreloadType PagePreloadType { get { return _assemblySource.GetPagePreloadType( PageId ); } }

			#endregion
			#region CONSTRUCTION

			public PageRecord( CompiledPageRecord cpr )
				:
				base( cpr.PageId, cpr.PageNameId, cpr.KnownAssembly, cpr.IsAlwaysAvailable )
			{
				// Takes the source registered for the assembly; if none is registered yet, one
				// without a filter is created, so every page gets StandardPreload.
				_assemblySource = GetAssemblySource( cpr.KnownAssembly, null );
			}

			#endregion
			#region FRIENDLY

			public void Construct( Dispatcher dispatcher, DataSource ds )
			{
				if ( dispatcher == null )
					throw new ArgumentNullException( "dispatcher" );

				// Dispatcher.Invoke blocks the calling preload thread until the page is built on
				// the GUI thread.
				dispatcher.Invoke( DispatcherPriority.Normal, (DispatcherOperationCallback)( ( o ) =>
				{
					Construct( ds );
					return null;
				} ), null );
			}

			private void Construct( DataSource ds )
			{
				try
				{
					// The abort flag is static, so AbortPreload also stops page construction in
					// every cache.
					if ( _abortPreload )
						return;

					// Passing true lets the scan load the assembly's strings, since this runs on
					// the GUI thread.
					Type t = _assemblySource.GetPageType( PageId, true );
					// Needs a public parameterless constructor; any exception here or in
					// Initialize is swallowed and leaves Page null, which callers treat as not
					// loaded.
					_page = (IPage)t.GetConstructor( Type.EmptyTypes ).Invoke( null );
					_page.Initialize( ds );
				}
				catch ( Exception )
				{
				}
			}

			#endregion
		}
		#endregion

		public static AssemblySource GetAssemblySource( AssemblyInfo.AssemblyType knownAssembly, AssemblySource.PageFilter pageFilter )
		{
			AssemblySource result;
			lock ( _assemblySources )
			{
				// When the source already exists, the pageFilter argument is ignored.
				if ( !_assemblySources.TryGetValue( knownAssembly, out result ) )
				{
					result = new AssemblySource( knownAssembly, pageFilter );
					_assemblySources.Add( knownAssembly, result );
				}
			}

			return result;
		}

		public static PageRecord CreateRecord( string pageId )
		{
			CompiledPageRecord cpr;
			if ( !_compiledInfo.TryGetValue( pageId, out cpr ) )
				return null;

			PageRecord result = new PageRecord( cpr );

			// A NoLoad preload type hides the page just as a policy does, so callers see null in
			// both cases.
			if ( result.IsHidden || result.PagePreloadType == AssemblySource.PageFilter.PreloadType.NoLoad )
				return null;
			else
				return result;
		}

		#region PAGE PROXY

		public ProxyPage GetProxyPage( string pageId )
		{
			ProxyPage page;

			lock ( _proxyPages )
			{
				if ( !_proxyPages.TryGetValue( pageId, out page ) )
				{
					// Availability checks come first; an unknown page id makes IsAlwaysAvailable
					// throw KeyNotFoundException.
					if ( !IsLimitationAvailable( pageId ) )
						return null;

					// A page that is not always available must be built and report IsAvailable
					// before a proxy is handed out.
					if ( !IsAlwaysAvailable( pageId ) )
					{
						PageRecord pr = CreateRecord( pageId );

						if ( pr == null )
							return null;

						LoadOnePage( pr );

						if ( pr.Page == null || !pr.Page.IsAvailable() )
							return null;
					}

					if ( !_proxyPages.TryGetValue( pageId, out page ) )
					{
						page = new ProxyPage( pageId, this );
						_proxyPages.Add( pageId, page );
					}
				}
			}

			return page;
		}

		#endregion

		#region INSTANCE VARIABLES

		/// <summary>
		/// Page queues and results shared between the GUI thread and the preload workers; every
		/// access from the workers goes through SafeAddPage or a lock on the dictionary.
		/// </summary>
		Dictionary<string, PageRecord> _loadedPages, _requestedPages, _enumeratedPages, _noSensorPreloadedPages;
		Dictionary<string, ProxyPage> _proxyPages;

		/// <summary>
		/// Static, so one AbortPreload call stops every PageCache instance.
		/// </summary>
		static bool _abortPreload = false;

		Dispatcher _guiDispatcher;
		DataSource _ds;
		QlClr.BioFrame _bioframe;

		/// <summary>
		/// Guards _pausePreloadUntil, which PausePreload writes from the caller's thread and the
		/// workers read.
		/// </summary>
		object _pausePreloadUntilMutex;
		DateTime _pausePreloadUntil;

		/// <summary>
		/// _noSensorPreloader stays null until CompletePreload creates it.
		/// </summary>
		BackgroundWorker _preloader, _noSensorPreloader;

		List<AssemblySource> _loadedAssemblies, _enumeratedAssemblies;

		#endregion

		#region PROPERTIES

		/// <summary>
		/// Reflects only the main worker, not the no-sensor pass.
		/// </summary>
		public bool IsPreloading { get { return _preloader.IsBusy; } }

		#endregion

		#region EVENTS

		public event EventHandler PreloadCompleted;

		/// <summary>
		/// EventArgs are passed as null.
		/// </summary>
		public void OnPreloadCompleted()
		{
			if ( PreloadCompleted != null )
				PreloadCompleted( this, null );
		}

		#endregion
		#region STATIC INTERFACE

		public static void AbortPreload()
		{
			_abortPreload = true;
		}

		#endregion
		#region MAIN PRELOAD LOGICS

		/// <summary>
		/// Completion is reported by CheckLoadedPagesIntegrity only after the no-sensor pass, when
		/// one has been created or waits for the user to leave the sensor page, has also finished.
		/// </summary>
		private void MainPreloadCompleted( object sender, RunWorkerCompletedEventArgs e )
		{
			// The worker is created by CompletePreload while DoMainPreload is still running, so it
			// cannot start itself and is started here. If no worker exists, the sensor is in use,
			// and OnDsPropertyChanged starts it later.
			if ( _noSensorPreloader != null )
				_noSensorPreloader.RunWorkerAsync();
			else if ( !_ds.IsCurrentPageUsingSensor )
				CheckLoadedPagesIntegrity();
		}

		/// <summary>
		/// Logs the FlowDirection of every loaded page, which requires each IPage to be a
		/// DependencyObject, and then raises PreloadCompleted.
		/// </summary>
		private void CheckLoadedPagesIntegrity()
		{
			foreach ( KeyValuePair<string, PageRecord> kvr in _loadedPages )
			{
				PageRecord pr = kvr.Value;
				IPage p = pr.Page;

				if ( p != null )
					InfraTools.ReportDebug( pr.PageId + ".xaml: " + ( p as System.Windows.DependencyObject ).GetValue( System.Windows.FrameworkElement.FlowDirectionProperty ) );
			}

			OnPreloadCompleted();
		}

		private void DoMainPreload( object sender, DoWorkEventArgs e )
		{
			// Gives the GUI a head start before the background loading begins.
			Thread.Sleep( 3000 );

			// Loading an assembly can queue new pages, so the outer loop repeats until both the
			// assembly list and the page queues are empty.
			while ( _enumeratedAssemblies.Count > 0 || _enumeratedPages.Count > 0 || _requestedPages.Count > 0 )
			{
				while ( _enumeratedPages.Count > 0 || _requestedPages.Count > 0 )
				{
					if ( _abortPreload )
						return;

					PossiblyPausePreload();

					// Requested pages are always drained before enumerated ones, so a RequestPage
					// call jumps ahead of the standard preload.
					Dictionary<string, PageRecord> queue = _requestedPages.Count > 0 ? _requestedPages : _enumeratedPages;
					PageRecord record = null;

					lock ( queue )
					{
						// Takes and removes an arbitrary first entry under the queue's lock,
						// because other threads add to the same dictionary.
						Dictionary<string, PageRecord>.Enumerator en = queue.GetEnumerator();

						if ( en.MoveNext() )
						{
							record = en.Current.Value;
							queue.Remove( en.Current.Key );
						}
					}

					if ( record != null )
					{
						switch ( record.PagePreloadType )
						{
							case AssemblySource.PageFilter.PreloadType.NoPreload:
								break;
							// Building a page while the sensor page is shown is put off; the
							// record goes to the no-sensor queue, which a later pass drains.
							case AssemblySource.PageFilter.PreloadType.NoSensorPreload:
								if ( !_ds.IsCurrentPageUsingSensor )
									LoadOnePage( record );
								else
									SafeAddPage( _noSensorPreloadedPages, record );

								break;
							default:
								LoadOnePage( record );
								break;
						}
					}
				}

				LoadOneAssembly();
			}

			// Assemblies scanned without GUI access still lack their strings, and those are loaded
			// now on the GUI thread at background priority.
			foreach ( AssemblySource asm in _loadedAssemblies )
				if ( !asm.IsLoaded )
					_guiDispatcher.Invoke( DispatcherPriority.Background,
						(DispatcherOperationCallback)( ( o ) =>
						{
							asm.Load( true );
							return null;
						} ),
						null
					);

			// If the sensor is in use, the no-sensor pass waits for a page change; otherwise its
			// worker is created now and started by MainPreloadCompleted.
			if ( _ds.IsCurrentPageUsingSensor )
				_ds.PropertyChanged += OnDsPropertyChanged;
			else
				CompletePreload( AssemblySource.PageFilter.PreloadType.NoSensorPreload );
		}

		/// <summary>
		/// Unsubscribes on the first change to a page that does not use the sensor, so
		/// CompletePreload runs once for that change.
		/// </summary>
		private void OnDsPropertyChanged( object sender, System.ComponentModel.PropertyChangedEventArgs e )
		{
			if ( e.PropertyName == "CurrentPage" )
				if ( !_ds.IsCurrentPageUsingSensor )
				{
					_ds.PropertyChanged -= OnDsPropertyChanged;
					CompletePreload( AssemblySource.PageFilter.PreloadType.NoSensorPreload );
				}
		}

		private void LoadOnePage( PageRecord rec )
		{
			// Skips hidden pages and pages already in the cache; only a page that was built
			// successfully is stored.
			if ( !rec.IsHidden && TryGetPage( rec.PageId ) == null )
			{
				rec.Construct( _guiDispatcher, _ds );

				if ( rec.Page != null )
					SafeAddPage( _loadedPages, rec );
			}
		}

		#endregion
		#region IDLE PRELOAD LOGIC

		/// <summary>
		/// Example: after PausePreload(5 s), the next page step spends up to 5 seconds on assembly
		/// enumeration or sleeping instead of building pages.
		/// </summary>
		private void PossiblyPausePreload()
		{
			if ( _pausePreloadUntil > DateTime.Now )
				DoIdleNonGuiTask();
		}

		private void DoIdleNonGuiTask()
		{
			// While paused, it enumerates assemblies, which needs no GUI, and stops as soon as the
			// deadline has passed.
			while ( _enumeratedAssemblies.Count > 0 )
			{
				lock ( _pausePreloadUntilMutex )
				{
					if ( DateTime.Now >= _pausePreloadUntil )
						return;
				}

				if ( _abortPreload )
					return;

				LoadOneAssembly();
			}

			// Sleeps until the deadline and then checks again, because PausePreload may have moved
			// it in the meantime.
			while ( true )
			{
				if ( _abortPreload )
					return;

				DateTime now = DateTime.Now;
				// This value is replaced or the method returns before any sleep.
				TimeSpan toSleep = TimeSpan.MinValue;

				lock ( _pausePreloadUntilMutex )
				{
					if ( now < _pausePreloadUntil )
						toSleep = _pausePreloadUntil - now;
					else
						return;
				}

				Thread.Sleep( toSleep );
			}
		}

		#endregion
		#region STUFF FOR PRELOAD LOGICS

		private void LoadOneAssembly()
		{
			AssemblySource asm;

			lock ( _enumeratedAssemblies )
			{
				if ( _enumeratedAssemblies.Count == 0 )
					return;

				asm = _enumeratedAssemblies[0];
				_enumeratedAssemblies.RemoveAt( 0 );
			}

			// Hidden or missing assemblies are dropped from the queue and never reach
			// _loadedAssemblies.
			if ( asm.IsHidden || !asm.TestPresence() )
				return;

			Dictionary<string, PageRecord> pages = asm.EnumeratePages( false ); // we can't touch GUI in background thread

			foreach ( KeyValuePair<string, PageRecord> kvp in pages )
			{
				if ( _abortPreload )
					return;

				// Routes each page to the queue for its preload type; NoLoad pages are already
				// filtered out by CreateRecord.
				switch ( kvp.Value.PagePreloadType )
				{
					case AssemblySource.PageFilter.PreloadType.NoPreload:
						break;
					case AssemblySource.PageFilter.PreloadType.PriorityPreload:
						SafeAddPage( _requestedPages, kvp.Value );
						break;
					case AssemblySource.PageFilter.PreloadType.StandardPreload:
						SafeAddPage( _enumeratedPages, kvp.Value );
						break;
					case AssemblySource.PageFilter.PreloadType.NoSensorPreload:
						SafeAddPage( _noSensorPreloadedPages, kvp.Value );
						break;
					default:
						throw new NotSupportedException( string.Format( "PreloadType = {0}", kvp.Value.PagePreloadType.ToString() ) );
				}
			}

			lock ( _loadedAssemblies )
				_loadedAssemblies.Add( asm );
		}

		/// <summary>
		/// Locks the target and ignores a page id that is already present, so the first record
		/// queued wins.
		/// </summary>
		private void SafeAddPage( Dictionary<string, PageRecord> target, PageRecord rec )
		{
			lock ( target )
				if ( !target.ContainsKey( rec.PageId ) )
					target.Add( rec.PageId, rec );
		}

		/// <summary>
		/// Each call replaces the deadline with now plus timeout, so a shorter timeout can also
		/// shorten a pause.
		/// </summary>
		public void PausePreload( TimeSpan timeout )
		{
			lock ( _pausePreloadUntilMutex )
				_pausePreloadUntil = DateTime.Now + timeout;
		}

		public void CompletePreload( AssemblySource.PageFilter.PreloadType type )
		{
			// Any other type does nothing.
			if ( type == AssemblySource.PageFilter.PreloadType.NoSensorPreload )
			{
				_noSensorPreloader = new BackgroundWorker();
				_noSensorPreloader.DoWork += DoNoSensorPreload;
				_noSensorPreloader.RunWorkerCompleted += NoSensorPreloadCompleted;

				// While the main worker is busy, starting is left to MainPreloadCompleted.
				if ( !_preloader.IsBusy )
					_noSensorPreloader.RunWorkerAsync();
			}
		}

		private void DoNoSensorPreload( object sender, DoWorkEventArgs e )
		{
			// Each page may first wait out a pause, and it is skipped if it is hidden or already
			// loaded.
			foreach ( KeyValuePair<string, PageRecord> kv in _noSensorPreloadedPages )
			{
				PossiblyPausePreload();
				LoadOnePage( kv.Value );
			}
		}

		/// <summary>
		/// Clears the deferred queue before reporting completion.
		/// </summary>
		private void NoSensorPreloadCompleted( object sender, RunWorkerCompletedEventArgs e )
		{
			_noSensorPreloadedPages.Clear();

			CheckLoadedPagesIntegrity();
		}

		#endregion
		#region CONSTRUCTION

		public PageCache( List<AssemblySource> assemblies, Dispatcher guiDispatcher, DataSource ds )
		{
			// The caller's list becomes the assembly work queue itself, and LoadOneAssembly
			// removes its items.
			_enumeratedAssemblies = assemblies != null ? assemblies : new List<AssemblySource>();
			_guiDispatcher = guiDispatcher;
			_ds = ds;

			// Checked after assignment; a null ds or a null BioFrame aborts construction before
			// any worker is started.
			if ( ds == null )
				throw new ArgumentNullException( "ds" );

			_bioframe = QlClr.BioFrame.GetBioFrame();

			if ( _bioframe == null )
				throw new ArgumentNullException( "bioframe" );

			_loadedAssemblies = new List<AssemblySource>( 8 );
			_loadedPages = new Dictionary<string, PageRecord>( 64 );
			_requestedPages = new Dictionary<string, PageRecord>( 16 );
			_enumeratedPages = new Dictionary<string, PageRecord>( 64 );
			_noSensorPreloadedPages = new Dictionary<string, PageRecord>( 8 );

			_proxyPages = new Dictionary<string, ProxyPage>( 16 );

			_pausePreloadUntil = DateTime.MinValue;
			_pausePreloadUntilMutex = new object();

			// Takes a copy before the preloader starts emptying _enumeratedAssemblies.
			InfraTools.StringSources = new List<AssemblySource>( _enumeratedAssemblies );

			// Registers the supplied sources so that PageRecord picks up their filters instead of
			// creating unfiltered sources.
			foreach ( AssemblySource asmsrc in _enumeratedAssemblies )
				if ( asmsrc.KnownAssembly != null && !_assemblySources.ContainsKey( asmsrc.KnownAssembly.Value ) )
					_assemblySources.Add( asmsrc.KnownAssembly.Value, asmsrc );

			_preloader = new BackgroundWorker();
			_preloader.DoWork += DoMainPreload;
			_preloader.RunWorkerCompleted += MainPreloadCompleted;

			// load strings and page assemblies
			_preloader.RunWorkerAsync();
		}

		#endregion
		#region PAGE MANAGEMENT

		/// <summary>
		/// Serves a cached page, otherwise builds one synchronously; a page that reports
		/// IsAvailable false is returned as null.
		/// </summary>
		public IPage GetPage( string pageId )
		{
			if ( pageId == null )
				throw new ArgumentNullException( "pageId" );

			IPage result = TryGetPage( pageId );

			if ( result == null )
				result = FetchPage( pageId );

			if ( result == null )
				return null;

			return result.IsAvailable() ? result : null;
		}

		public IPage TryGetPage( string pageId )
		{
			if ( pageId == null )
				throw new ArgumentNullException( "pageId" );

			PageRecord rec;

			// The preloader adds pages from its own thread.
			lock ( _loadedPages )
				if ( _loadedPages.TryGetValue( pageId, out rec ) )
					return rec.Page;

			return null;
		}

		/// <summary>
		/// Returns true if the page is already queued or has just been queued, and false for
		/// unavailable, unknown, hidden, NoLoad or absent-assembly pages.
		/// </summary>
		public bool RequestPage( string pageId )
		{
			if ( pageId == null )
				throw new ArgumentNullException( "pageId" );

			if ( !IsLimitationAvailable( pageId ) )
				return false;

			lock ( _requestedPages )
			{
				if ( !_requestedPages.ContainsKey( pageId ) )
				{
					PageRecord pr = CreateRecord( pageId );

					if ( pr == null || !pr.IsAssemblySourcePresent )
						return false;

					_requestedPages.Add( pageId, pr );
				}
			}

			return true;
		}

		/// <summary>
		/// Throws KeyNotFoundException for a page id missing from the compiled table.
		/// </summary>
		public bool IsAlwaysAvailable( string pageId )
		{
			return _compiledInfo[pageId].IsAlwaysAvailable;
		}

		/// <summary>
		/// A BioFrame limitation "Available" of 1, the default, means the page is allowed.
		/// </summary>
		public bool IsLimitationAvailable( string pageId )
		{
			return _bioframe.GetLimitationNumber( pageId, "Available", 1 ) == 1;
		}

		public string GetPageNameId( string pageId )
		{
			return _compiledInfo[pageId].PageNameId;
		}

		/// <summary>
		/// Blocks until the page is built on the GUI thread, then returns it from the cache.
		/// </summary>
		private IPage FetchPage( string pageId )
		{
			PageRecord pr = CreateRecord( pageId );

			if ( pr == null )
				return null;

			LoadOnePage( pr );

			if ( pr.Page == null )
				return null;

			return TryGetPage( pageId );
		}

		#endregion
	}
}
