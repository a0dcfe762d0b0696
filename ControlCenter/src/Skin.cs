using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Markup;

namespace ControlCenter
{
	/// <summary>
	/// Skins are folders under Themes beside the program, each holding a Skin.xaml resource
	/// dictionary and the images the pages load. The chosen one is kept as local setting "Skin".
	/// </summary>
	public static class Skin
	{
		const string DefaultSkin = "generic";
		const string SkinFile = "Skin.xaml";

		static ResourceDictionary _resources;

		static string ThemesPath
		{
			get { return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Themes"); }
		}

		/// <summary>
		/// The folder of the chosen skin, with no trailing slash; the default skin when the chosen
		/// one is gone.
		/// </summary>
		public static string GetSkinPath()
		{
			string path = Path.Combine(ThemesPath, InfraTools.GetLocalPolicy<string>("Skin", DefaultSkin));
			if(!File.Exists(Path.Combine(path, SkinFile)))
				path = Path.Combine(ThemesPath, DefaultSkin);
			return path;
		}

		/// <summary>
		/// Merges the skin's resources into the application's; throws when they cannot be loaded.
		/// </summary>
		public static void LoadDefault()
		{
			string file = Path.Combine(GetSkinPath(), SkinFile);
			ResourceDictionary resources;
			using(FileStream stream = File.OpenRead(file))
			{
				// Relative image paths in the skin resolve against its folder.
				ParserContext context = new ParserContext();
				context.BaseUri = new Uri(file, UriKind.Absolute);
				resources = (ResourceDictionary)XamlReader.Load(stream, context);
			}

			Unload();
			Application.Current.Resources.MergedDictionaries.Add(resources);
			_resources = resources;
		}

		public static void Unload()
		{
			if(_resources != null && Application.Current != null)
				Application.Current.Resources.MergedDictionaries.Remove(_resources);
			_resources = null;
		}

		public static ObservableCollection<TSkinItem> GetAvailableSkins()
		{
			ObservableCollection<TSkinItem> skins = new ObservableCollection<TSkinItem>();
			if(Directory.Exists(ThemesPath))
				foreach(string dir in Directory.GetDirectories(ThemesPath))
					if(File.Exists(Path.Combine(dir, SkinFile)))
						skins.Add(new TSkinItem(dir));
			return skins;
		}

		/// <summary>
		/// Keeps the choice for the next start; false when the folder holds no skin or the
		/// setting cannot be written.
		/// </summary>
		public static bool SetSkin(TSkinItem skin)
		{
			try
			{
				if(!File.Exists(Path.Combine(skin.Path, SkinFile)))
					return false;
				InfraTools.SetLocalPolicy<string>("Skin", Path.GetFileName(skin.Path));
				return true;
			}
			catch(Exception)
			{
				return false;
			}
		}
	}

	/// <summary>
	/// One skin folder, listed by its name.
	/// </summary>
	public class TSkinItem
	{
		string _path;

		public TSkinItem(string path)
		{
			_path = path;
		}

		public string Path
		{
			get { return _path; }
		}

		public string Name
		{
			get { return System.IO.Path.GetFileName(_path); }
		}

		public override string ToString()
		{
			return Name;
		}
	}
}
