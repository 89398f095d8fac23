/*
 * Keeps lists of the files found under five folders beneath the configured save path, one folder
 * per resource type, each with its own extension filter. The folders are created when the
 * singleton is built. Each list property rescans its folder, subfolders included, on every read
 * and replaces the stored list for that type. Two helpers report whether a file path exists and
 * how long it is.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace FenbeRia
{
	/// <summary>
	/// Resource manager (singleton).
	/// </summary>
	public class ResourcesManager
	{
		/// <summary>
		/// Holds the latest scan per type; entries are written only by RefreshResource.
		/// </summary>
		private Dictionary<ResourceType, List<ResourceItem>> resources;

		private static string basePath = IniFile.Instance.GetFileSavePath();
		/// <summary>
		/// Indexed by the numeric value of ResourceType, as filters is, so the position of each
		/// entry must match the type it serves.
		/// </summary>
		private static string[] paths = { basePath + "\\Apps\\",
										  basePath + "\\Pictures\\",
										  basePath + "\\Media\\", 
                                          basePath + "\\Common\\",
                                          basePath + "\\History\\",};
		
        /// <summary>
        /// Lowercase extensions with the leading dot, separated by commas; an empty string accepts
        /// every file, as for the last two folders.
        /// </summary>
        private static string[] filters = { ".exe,.apk", 
											".jpg,.png,.bmp,.jpeg",
											".mp3,.wma,.rm,.mp4,.fl,.wmv,.rmvb,.mkv", 
                                            "", ""};
        
		private static ResourcesManager instance;

        public static string ResourceBase
        {
            get { return basePath; }
        }

		#region Singleton

        /// <summary>
        /// Static field initializers run before this body, so basePath and paths are already set
        /// when the private constructor creates the folders.
        /// </summary>
        static ResourcesManager() 
		{
			instance = new ResourcesManager();
		}

		private ResourcesManager() 
		{
			resources = new Dictionary<ResourceType, List<ResourceItem>>();

			// make sure all resource directories have been established
			foreach (string path in paths) 
			{
				if (!Directory.Exists(path)) 
				{
					Directory.CreateDirectory(path);
				}
			}
		}

    	public static ResourcesManager Instance 
		{
			get { return instance; }
			private set { instance = value; }
		}

		#endregion

        public List<ResourceItem> Apps 
		{
			get 
			{
				// Every read runs a full recursive scan and extracts an icon for each match, then
				// returns the new list instance.
				RefreshResource(ResourceType.App);
                
				// RefreshResource always stores a list for an in-range type, so null comes back
				// only if the type has no entry in paths or filters.
				if (!resources.ContainsKey(ResourceType.App)) 
				{
					return null;
				}

				return resources[ResourceType.App];
			}
			private set { }
		}

		public List<ResourceItem> Pictures 
		{
			get 
			{
				RefreshResource(ResourceType.Pictures);

				if (!resources.ContainsKey(ResourceType.Pictures)) 
				{
					return null;
				}
				
				return resources[ResourceType.Pictures];
			}
			private set { }
		}

		public List<ResourceItem> Media 
		{
			get 
			{
				RefreshResource(ResourceType.Media);

				if (!resources.ContainsKey(ResourceType.Media)) 
				{
					return null;
				}
				
				return resources[ResourceType.Media];
			}
			private set { }
		}

		public List<ResourceItem> CommonFiles 
		{
			get 
			{
				RefreshResource(ResourceType.CommonFiles);

				if (!resources.ContainsKey(ResourceType.CommonFiles)) 
				{
					return null;
				}
				
				return resources[ResourceType.CommonFiles];
			}
			private set { }
		}

        public List<ResourceItem> History
        {
            get
            {
                RefreshResource(ResourceType.History);

                if (!resources.ContainsKey(ResourceType.History))
                {
                    return null;
                }

                return resources[ResourceType.History];
            }
            private set { }
        }


	    #region Methods

		private void RefreshResource(ResourceType type) 
		{
            Logger.Instance.Debug("Enter RefreshResource");

			// A type whose number falls outside either array is ignored and leaves any earlier
			// list untouched.
			if ((int)type >= 0 && paths.Length > (int)type && filters.Length > (int)type) 
			{
				DirectoryInfo dir = new DirectoryInfo(paths[(int)type]);
				
				List<ResourceItem> list = new List<ResourceItem>();
				
				// get directory
				if (dir.Exists) 
				{
                    Console.WriteLine("Resources searching path: {0}", dir.FullName);
					// filter
                    foreach (FileInfo filer in dir.GetFiles("*", SearchOption.AllDirectories))
					{
						// The extension is lowercased before lookup, so "Photo.JPG" matches
						// ".jpg". A file without an extension never matches a non-empty filter.
						if (filters[(int)type] == "" || Array.IndexOf(filters[(int)type].Split(','), filer.Extension.ToLower()) >= 0) 
						{
							ResourceItem item = new ResourceItem();
							item.FullPath = filer.FullName;
							item.Name = filer.Name;
							
                            item.Icon = Icon.ExtractAssociatedIcon(filer.FullName);
							
                            item.Type = type;
							list.Add(item);
						}
					}
				}

				// The new list replaces the old one even when the folder is missing, in which case
				// it is empty.
				resources[type] = list;

			}

            Logger.Instance.Debug("Exit RefreshResource");
		}

		public bool ResourceExist(String resource) 
		{
			bool ret = false;

			if (resource != null && File.Exists(resource)) 
			{
				ret = true;
			}

			return ret;
        }

		public long ResourceLength(String resource) 
		{
			// -1 means the path is null or names no existing file; an existing empty file gives 0.
			long ret = -1;

			if (ResourceExist(resource)) 
			{
				FileInfo fi = new FileInfo(resource);
				ret = fi.Length;
			}
			
			return ret;
		}
		#endregion
	}
}
