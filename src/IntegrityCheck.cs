/*
 * Checks and migrates an application's Data folder before the application runs. Start makes sure
 * the roaming and Data folders exist and are writable, then reads the version attribute of
 * Data/Settings.xml. If no version can be read it installs a fresh copy of InstallFiles; if the
 * updater version is newer it backs up Data and walks each user file through a chain of version
 * steps up to 10.1, using XSLT sheets embedded in the assembly, .ini rewrites and name
 * normalisation. Each helper appends to the shared result_log, and a helper that fails for good
 * stores a snapshot of that log in result_fatalerror, which Start returns when the helper reports
 * false. Files that cannot be migrated are replaced by their InstallFiles defaults or deleted.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml;
using System.Reflection;
using System.Security.Cryptography;
using System.Xml.Xsl;
using System.Xml.XPath;

namespace mg_IntegrityCheck
{
	/// <summary>
	/// Single-use worker: the constructor only stores the paths and version, and all derived folder
	/// paths and the fatal result are set up inside Start, so Start must run before any other
	/// member that touches path_Data, path_InstallFiles or path_Backup.
	/// </summary>
	public class IntegrityCheck
	{
		/// <summary>
		/// Log that accumulates across the whole run; every LogInfo and LogError call appends here,
		/// and its text becomes the _log of both the success result and any fatal result.
		/// </summary>
		private StringBuilder result_log = new StringBuilder();
		
		/// <summary>
		/// The application folder supplied by the caller; Data and InstallFiles are resolved under
		/// it in Start.
		/// </summary>
		private string	path_App;
		/// <summary>
		/// The roaming folder supplied by the caller; Start creates it if it is missing, and its
		/// parent usually holds the Backup folder.
		/// </summary>
		private string	path_AppRoaming;
		/// <summary>
		/// The Data, InstallFiles and Backup paths are filled in by Start and always end with a
		/// separator, so code below can append file names directly, as in path_Data +
		/// "Settings.xml".
		/// </summary>
		private string	path_Data;
		private string	path_InstallFiles;
		private string	path_Backup;
		
		/// <summary>
		/// Version of the updater itself; UpdateProcess compares it with the installed version to
		/// decide whether any migration runs.
		/// </summary>
		private Version version_Updater;
		
		private readonly char pathSeparator = Path.DirectorySeparatorChar;
		
		/// <summary>
		/// Result that Start returns on failure. It begins with a null log and is replaced with a
		/// log snapshot by whichever helper fails, so the log it carries stops at the failure
		/// point.
		/// </summary>
		private IntegrityCheckResult	result_fatalerror;
		
		/// <summary>
		/// Stores the inputs only; no file system work happens until Start.
		/// </summary>
		public IntegrityCheck(string _path_App, string _path_AppRoaming, Version _version_Updater)
		{
			path_App				= _path_App;
			path_AppRoaming			= _path_AppRoaming;
			version_Updater			= _version_Updater;
		}
		
		private IntegrityCheck() { } // private constructor, hide the no-parameters one
		
		/// <summary>
		/// Entry point: logs the inputs, derives the folder paths, then takes either the install or
		/// the update path, returning result_fatalerror as soon as a step reports false.
		/// </summary>
		public IntegrityCheckResult Start()
		{
			LogInfo(Environment.NewLine + "==========================" + Environment.NewLine + "mg_integritycheck started!" + Environment.NewLine + "==========================");
			LogInfo("Application Path : " + path_App);
			LogInfo("Roaming Path : " + path_AppRoaming);
			LogInfo("Application Version : " + version_Updater.ToString());
			
			// Reset before any step can fail; helpers that can fail overwrite it with a version
			// carrying the log so far.
			result_fatalerror = new IntegrityCheckResult{_success = false, _log = null};
			
			// Path.Combine with "Data" plus a separator yields a path that ends with the
			// separator, which the string concatenations in later methods depend on.
			path_Data			= Path.Combine(path_App, String.Format("Data{0}", pathSeparator));
			path_InstallFiles	= Path.Combine(path_App, String.Format("InstallFiles{0}", pathSeparator));
			// Backup sits beside the roaming folder. For a roaming path "/x/app/roaming",
			// GetDirectoryName gives "/x/app", so backups go to "/x/app/Backup/"; if the roaming
			// path ends with a separator, GetDirectoryName returns the folder itself and Backup
			// lands inside it.
			path_Backup			= String.Format("{0}{1}Backup{2}", Path.GetDirectoryName(path_AppRoaming), pathSeparator, pathSeparator);
			
			// Just make sure AppRoaming folder exists!
			try
			{
				// A failure here is only logged; the run continues, because only the Data folder
				// checks below are treated as fatal.
				if (!Directory.Exists(path_AppRoaming)) Directory.CreateDirectory(path_AppRoaming);
			}
			catch (Exception ex) { LogError(ex, ""); }
			
			// Must run before CheckInstallOrUpdate, since reading Settings.xml and any install or
			// update assume Data exists and is writable.
			if (!CheckDataFolderExists()) return result_fatalerror;
			
			// A null result means Settings.xml was missing, unreadable, had no Settings element or
			// carried an unparsable version, and every one of those cases is handled as a fresh
			// install.
			Version currentVersion = CheckInstallOrUpdate();
			if (currentVersion == null) // INSTALL
			{
				if (!InitInstall()) return result_fatalerror;
			}
			else // UPDATE
			{
				if (!UpdateProcess(currentVersion)) return result_fatalerror;
			}
			
			// Success returns the full log; failures return result_fatalerror, whose log was
			// captured at the failure point.
			return new IntegrityCheckResult{_success = true, _log = result_log.ToString()};
		}
		
		/* Make sure 'Data' folder is present. Exclude write access problems */
		private bool CheckDataFolderExists()
		{
			// An empty error string means no failure so far; the first failing step sets it
			// together with error_ex, and the later steps are skipped.
			string error = "";
			Exception error_ex = new Exception();
			
			if (!Directory.Exists(path_Data))
			{
				try { Directory.CreateDirectory(path_Data); }
				catch (Exception ex) { error = "DataFolder_Create_Error"; error_ex = ex; }
			}
			
			if (error == "")
			{
				// Proves write access by creating a file with a random name, opened with
				// DeleteOnClose so it is removed as soon as the using block disposes it; a buffer
				// size of 1 keeps the probe minimal.
				try { using (File.Create(Path.Combine(path_Data, Path.GetRandomFileName()), 1, FileOptions.DeleteOnClose)) { } }
				catch (Exception ex) { error = "DataFolder_WriteTo_Error"; error_ex = ex; }
			}
			
			if (error != "")
			{
				// The error key doubles as the log text, so the log tells creation failures apart
				// from write failures.
				LogError(error_ex, error);
				result_fatalerror = new IntegrityCheckResult{_success = false, _log = result_log.ToString()};
				return false;
			}
			
			return true;
		}
		
		/// <summary>
		/// Returns the installed version taken from the first Settings element in
		/// Data/Settings.xml, or null when it cannot be determined, so a broken settings file leads
		/// to a reinstall.
		/// </summary>
		private Version CheckInstallOrUpdate()
		{
			Version version = null;
			try
			{
				using (XmlTextReader reader = new XmlTextReader(path_Data + "Settings.xml"))
				{
					// With the resolver cleared, the reader does not fetch external DTDs or
					// entities.
					reader.XmlResolver = null;
					while (reader.Read())
					{
						if (reader.NodeType == XmlNodeType.Element)
						{
							if (reader.Name == "Settings")
							{
								// A Settings element with no version attribute is treated as
								// "6.0", the oldest version the migration chains handle.
								string key_version = reader.GetAttribute("version") ?? "6.0";
								
								Version rv = new Version(key_version);
								version = new Version(rv.Major, rv.Minor, rv.Build == -1 ? 0 : rv.Build, rv.Revision == -1 ? 0 : rv.Revision);
								
								// Stops at the first Settings element; later elements are never
								// read.
								break;
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				// The error is logged but not treated as fatal; the null return sends Start down
				// the install path instead.
				LogError(ex, "CheckInstallOrUpdate > Error while reading current 'Settings.xml' file");
			}
			return version;
		}
		
		/// <summary>
		/// Backs up Data and prepares it for the next step. With a null version it empties Data for
		/// a fresh install; otherwise it drops BaseSystems and merges GroupSystems and UserSystems
		/// into User, so the Update_User* methods find their files there.
		/// </summary>
		private void TreatDataFolder(Version version)
		{
			try
			{
				string s_version = (version == null) ? "Unknown version" : version.ToString();
				
				string[] treeFile = Directory.GetFiles(path_Data);
				string[] treeDir = Directory.GetDirectories(path_Data);
				
				// Only non-empty Data folders are backed up, and a failed backup is logged without
				// stopping the wipe or merge that follows.
				if (treeFile.Length > 0 || treeDir.Length > 0)
				{
					if (!DirectoryCopy(path_Data, String.Format("{0}{1}{2}", path_Backup, s_version, pathSeparator)))
					{
						LogError("TreatDataFolder > Error while backing up previous 'Data' folder");
					}
				}
				
				// Install path: everything in Data is deleted after the backup; an exception here
				// is caught below and logged, which leaves Data partly emptied.
				if (version == null)
				{
					foreach (string item in treeFile) File.Delete(item);
					foreach (string item in treeDir) Directory.Delete(item, true);
					
					return;
				}
				
				// BaseSystems
				if (Directory.Exists(path_Data + "BaseSystems"))
				{
					// BaseSystems is removed outright, not merged.
					Directory.Delete(path_Data + "BaseSystems", true);
				}
				// GroupSystems
				if (Directory.Exists(path_Data + "GroupSystems"))
				{
					if (File.Exists(String.Format("{0}GroupSystems{1}GroupSystems.xml", path_Data, pathSeparator)))
					{
						// The copy is not allowed to overwrite. If User/UserGroups.xml already
						// exists the copy fails and logs, and the old file is kept: it moves into
						// User with the rest of the folder below.
						if (FileCopy(String.Format("{0}GroupSystems{1}GroupSystems.xml", path_Data, pathSeparator), String.Format("{0}User{1}UserGroups.xml", path_Data, pathSeparator), false))
						{
							File.Delete(String.Format("{0}GroupSystems{1}GroupSystems.xml", path_Data, pathSeparator));
						}
					}
					
					// DirectoryCopy overwrites files already in User, so any same-named file from
					// GroupSystems replaces the one in User before the source folder is deleted.
					DirectoryCopy(path_Data + "GroupSystems", path_Data + "User");
					Directory.Delete(path_Data + "GroupSystems", true);
				}
				// UserSystems
				if (Directory.Exists(path_Data + "UserSystems"))
				{
					if (File.Exists(String.Format("{0}UserSystems{1}UserSystems.xml", path_Data, pathSeparator)))
					{
						// The same rename-and-merge as for GroupSystems: UserSystems.xml is copied
						// to User without overwriting and is deleted from the source only if that
						// copy worked.
						if (FileCopy(String.Format("{0}UserSystems{1}UserSystems.xml", path_Data, pathSeparator), String.Format("{0}User{1}UserSystems.xml", path_Data, pathSeparator), false))
						{
							File.Delete(String.Format("{0}UserSystems{1}UserSystems.xml", path_Data, pathSeparator));
						}
					}
					
					DirectoryCopy(path_Data + "UserSystems", path_Data + "User");
					Directory.Delete(path_Data + "UserSystems", true);
				}
			}
			catch (Exception ex)
			{
				// Any exception ends the remaining steps of this method; it is only logged, and
				// UpdateProcess carries on regardless.
				LogError(ex, "TreatDataFolder > Error while treating 'Data' folder");
			}
		}
		
		/// <summary>
		/// Fresh install: empties Data (after a backup) and copies the entire InstallFiles tree
		/// into it; a missing or failed copy is fatal.
		/// </summary>
		private bool InitInstall()
		{
			TreatDataFolder(null); // Just make sure the data folder is empty
			
			if (!DirectoryCopy(path_InstallFiles, path_Data))
			{
				LogError("InitInstall > Error while installing 'Data' folder");
				result_fatalerror = new IntegrityCheckResult{_success = false, _log = result_log.ToString()};
				return false;
			}
			
			return true;
		}
		
		/// <summary>
		/// Runs the migration only when the updater is newer than the installed version, then
		/// applies the steps in a fixed order: folder treatment, read-only files, then each user
		/// file.
		/// </summary>
		private bool UpdateProcess(Version version_installed)
		{
			/* version_Updater = 6.2 / version_installed = 6.0 > update
			   version_Updater = 6.0 / version_installed = 6.0 > don't
			   version_Updater = 6.1 / version_installed = 6.2 > don't
			*/
			if (version_Updater.CompareTo(version_installed) < 1) return true;
			
			// Must come first: it backs up Data and moves UserSystems.xml and GroupSystems.xml
			// into User, where the steps below look for them.
			TreatDataFolder(version_installed);
			
			// Any of these five steps returning false is fatal, and each sets result_fatalerror
			// before it does so.
			if (!Update_ReadOnlyFiles())                     return false;
			if (!Update_Settings(version_installed))         return false;
			if (!Update_UserSystems(version_installed))      return false;
			if (!Update_UserGroups(version_installed))       return false;
			if (!Update_UserEmulators(version_installed))    return false;

			// These three steps never stop the update; their failures are only logged.
			// Update_XmlOut runs first, so each xmlout.xml is already transformed when
			// Update_IniFiles reads it.
			Update_XmlOut(version_installed);
			Update_TempDB();
			Update_IniFiles(version_installed);
			
			// Runs after Update_UserSystems and Update_UserEmulators, because it edits the files
			// those steps have just saved.
			if (!Extra(version_installed))                   return false;

			return true;
		}
		
		#region Update_ReadOnlyFiles
		/// <summary>
		/// Updates read-only files (no user customization).
		/// </summary>
		public bool Update_ReadOnlyFiles()
		{
			// Delete old read-only folders
			try { Directory.Delete(path_Data + "Definition", true); } catch (Exception) {}
			// A failed delete, for example when the folder is absent, is ignored on purpose; the
			// copy below recreates the folder either way.
			try { Directory.Delete(path_Data + "Scripts", true); } catch (Exception) {}
			
			// Install new read-only files
			if (!DirectoryCopy(path_InstallFiles + "Definition", path_Data + "Definition"))
			{
				LogError("Update_ReadOnlyFiles > Error while updating 'Definition' folder");
				result_fatalerror = new IntegrityCheckResult{_success = false, _log = result_log.ToString()};
				return false;
			}
			if (!DirectoryCopy(path_InstallFiles + "Scripts", path_Data + "Scripts"))
			{
				LogError("Update_ReadOnlyFiles > Error while updating 'Scripts' folder");
				result_fatalerror = new IntegrityCheckResult{_success = false, _log = result_log.ToString()};
				return false;
			}
			// ReadMe.txt is overwritten; a failure here is logged but does not stop the update.
			if (!FileCopy(String.Format("{0}Sounds{1}ReadMe.txt", path_InstallFiles, pathSeparator), String.Format("{0}Sounds{1}ReadMe.txt", path_Data, pathSeparator), true))
			{
				LogError(String.Format("Update_ReadOnlyFiles > Error while updating 'Sounds{0}ReadMe.txt' file", pathSeparator));
			}
			// Copied without overwrite, so an existing mgalaxy.gif is kept and FileCopy logs an
			// error for it; the update still continues.
			if (!FileCopy(path_InstallFiles + "mgalaxy.gif", path_Data + "mgalaxy.gif", false))
			{
				LogError("Update_ReadOnlyFiles > Error while updating 'mgalaxy.gif' file");
			}
			if (!FileCopy(path_InstallFiles + "RadioStations_VideoGames.xml", path_Data + "RadioStations_VideoGames.xml", false))
			{
				LogError("Update_ReadOnlyFiles > Error while updating 'RadioStations_VideoGames.xml' file");
			}
			
			return true;
		}
		#endregion
		
		#region Update_Settings
		/// <summary>
		/// Migrates Data/Settings.xml one version at a time. Each block runs only when v_current
		/// equals its source version and then advances v_current, so a file from 8.0 passes the
		/// 8.5, 9.0, 10.0 and 10.1 steps in turn. Some steps apply an embedded XSLT sheet, and
		/// others only rewrite the root version attribute. On any failure the file is replaced with
		/// the InstallFiles default, and the method is fatal only if that copy fails too.
		/// </summary>
		public bool Update_Settings(Version v)
		{
			bool goodUpdate = true;
			string error = "";
			// For transform failures error_ex is still this empty Exception, so the real cause is
			// the entry that TransformXML already logged.
			Exception error_ex = new Exception();
			
			string v_current = v.ToString();
			
			XmlDocument xd = new XmlDocument();
			try
			{
				using (XmlTextReader reader = new XmlTextReader(path_Data + "Settings.xml")) { reader.XmlResolver = null; xd.Load(reader); }
			}
			catch (Exception ex)
			{
				error_ex = ex;
				error = "Update_Settings > Error while loading previous 'Settings.xml' file";
				goodUpdate = false;
			}
			
			if (goodUpdate && v_current == "6.0.0.0")
			{
				// TransformXML returns a new document or null, so xd is replaced and must be
				// checked before its root element is used.
				xd = TransformXML(xd, "MappingMapToSettingsv6_2.xslt");
				if (xd != null)
				{
					v_current = "6.2.0.0";
					xd.DocumentElement.Attributes["version"].Value = "6.2";
				}
				else
				{
					error = "Update_Settings > Error while updating previous 'Settings.xml' file to 6.2 schema";
					goodUpdate = false;
				}
			}
			
			// A version-only step: the content is kept and only the root version attribute
			// changes.
			if (goodUpdate && v_current == "6.2.0.0")
			{
				v_current = "6.3.0.0";
				xd.DocumentElement.Attributes["version"].Value = "6.3";
			}
			
			if (goodUpdate && v_current == "6.3.0.0")
			{
				xd = TransformXML(xd, "MappingMapToSettingsv7_0.xslt");
				if (xd != null)
				{
					v_current = "7.0.0.0";
					xd.DocumentElement.Attributes["version"].Value = "7.0";
				}
				else
				{
					error = "Update_Settings > Error while updating previous 'Settings.xml' file to 7.0 schema";
					goodUpdate = false;
				}
			}
			
			if (goodUpdate && v_current == "7.0.0.0")
			{
				v_current = "7.1.0.0";
				xd.DocumentElement.Attributes["version"].Value = "7.1";
			}
			
			if (goodUpdate && v_current == "7.1.0.0")
			{
				v_current = "7.5.0.0";
				xd.DocumentElement.Attributes["version"].Value = "7.5";
			}
			
			if (goodUpdate && v_current == "7.5.0.0")
			{
				v_current = "7.6.0.0";
				xd.DocumentElement.Attributes["version"].Value = "7.6";
			}
			
			if (goodUpdate && v_current == "7.6.0.0")
			{
				xd = TransformXML(xd, "MappingMapToSettings_v8_0.xslt");
				if (xd != null)
				{
					v_current = "8.0.0.0";
					xd.DocumentElement.Attributes["version"].Value = "8.0";
				}
				else
				{
					error = "Update_Settings > Error while updating previous 'Settings.xml' file to 8.0 schema";
					goodUpdate = false;
				}
			}
			
			if (goodUpdate && v_current == "8.0.0.0")
			{
				xd = TransformXML(xd, "MappingMapToSettings_v8_5.xslt");
				if (xd != null)
				{
					// From 8.0 the pass attributes of the credentials are encrypted in the
					// document produced by the 8.5 sheet, before its version is set to 8.5.
					xd = Update_Settings_85(xd);
					v_current = "8.5.0.0";
					xd.DocumentElement.Attributes["version"].Value = "8.5";
				}
				else
				{
					error = "Update_Settings > Error while updating previous 'Settings.xml' file to 8.5 schema";
					goodUpdate = false;
				}
			}
			
			if (goodUpdate && v_current == "8.5.0.0")
			{
				v_current = "9.0.0.0";
				xd.DocumentElement.Attributes["version"].Value = "9.0";
			}
			
			if (goodUpdate && v_current == "9.0.0.0")
			{
				xd = TransformXML(xd, "MappingMapToSettings_v10_0.xslt");
				if (xd != null)
				{
					v_current = "10.0.0.0";
					xd.DocumentElement.Attributes["version"].Value = "10.0";
				}
				else
				{
					error = "Update_Settings > Error while updating previous 'Settings.xml' file to 10.0 schema";
					goodUpdate = false;
				}
			}
			
			if (goodUpdate && v_current == "10.0.0.0")
			{
				xd = TransformXML(xd, "MappingMapToSettings_v10_1.xslt");
				if (xd != null)
				{
					v_current = "10.1.0.0";
					xd.DocumentElement.Attributes["version"].Value = "10.1";
				}
				else
				{
					error = "Update_Settings > Error while updating previous 'Settings.xml' file to 10.1 schema";
					goodUpdate = false;
				}
			}
			
			if (goodUpdate)
			{
				// The file is written only once, after the whole chain has succeeded, so a failed
				// step never leaves a half-migrated Settings.xml on disk.
				try { xd.Save(path_Data + "Settings.xml"); }
				catch (Exception ex)
				{
					error_ex = ex;
					error = "Update_Settings > Error while saving updated 'Settings.xml' file";
					goodUpdate = false;
				}
			}
			
			if (!goodUpdate)
			{
				LogError(error_ex, error);
				// Fallback: the default Settings.xml overwrites the user's file. Only if this copy
				// also fails does the update stop as fatal.
				if (!FileCopy(path_InstallFiles + "Settings.xml", path_Data + "Settings.xml", true))
				{
					LogError("Update_Settings > Error while replacing 'Settings.xml' file");
					result_fatalerror = new IntegrityCheckResult{_success = false, _log = result_log.ToString()};
					return false;
				}
			}
			
			return true;
		}
		#endregion
		
		#region Update_UserSystems
		/// <summary>
		/// Migrates User/UserSystems.xml through the same chain of version steps as Settings.xml,
		/// with its own XSLT sheets and no version attribute to maintain; on failure it falls back
		/// to InstallFiles/User/UserSystems.xml, and only a failed fallback copy is fatal.
		/// </summary>
		public bool Update_UserSystems(Version v)
		{
			bool goodUpdate = true;
			string error = "";
			
			string v_current = v.ToString();
			
			XmlDocument xd = new XmlDocument();
			try
			{
				using (XmlTextReader reader = new XmlTextReader(String.Format("{0}User{1}UserSystems.xml", path_Data, pathSeparator))) { reader.XmlResolver = null; xd.Load(reader); }
			}
			catch (Exception)
			{
				// The exception itself is not logged here, only this message.
				error = "Update_UserSystems > Error while loading previous 'UserSystems.xml' file";
				goodUpdate = false;
			}
			
			if (goodUpdate && v_current == "6.0.0.0")
			{
				xd = TransformXML(xd, "MappingMapToUserSystemsv6_2.xslt");
				if (xd != null)
				{
					v_current = "6.2.0.0";
				}
				else
				{
					error = "Update_UserSystems > Error while updating previous 'UserSystems.xml' file to 6.2 schema";
					goodUpdate = false;
				}
			}
			
			if (goodUpdate && v_current == "6.2.0.0")
			{
				v_current = "6.3.0.0";
			}
			
			if (goodUpdate && v_current == "6.3.0.0")
			{
				xd = TransformXML(xd, "MappingMapToUserSystemsv7_0.xslt");
				if (xd != null)
				{
					v_current = "7.0.0.0";
				}
				else
				{
					error = "Update_UserSystems > Error while updating previous 'UserSystems.xml' file to 7.0 schema";
					goodUpdate = false;
				}
			}

			if (goodUpdate && v_current == "7.0.0.0")
			{
				v_current = "7.1.0.0";
			}
			
			if (goodUpdate && v_current == "7.1.0.0")
			{
				v_current = "7.5.0.0";
			}
			
			if (goodUpdate && v_current == "7.5.0.0")
			{
				xd = TransformXML(xd, "MappingMapToUserSystemsv7_6.xslt");
				if (xd != null)
				{
					v_current = "7.6.0.0";
				}
				else
				{
					error = "Update_UserSystems > Error while updating previous 'UserSystems.xml' file to 7.6 schema";
					goodUpdate = false;
				}
			}
			
			if (goodUpdate && v_current == "7.6.0.0")
			{
				xd = TransformXML(xd, "MappingMapToUserSystems_v8_0.xslt");
				if (xd != null)
				{
					v_current = "8.0.0.0";
				}
				else
				{
					error = "Update_UserSystems > Error while updating previous 'UserSystems.xml' file to 8.0 schema";
					goodUpdate = false;
				}
			}
			
			if (goodUpdate && v_current == "8.0.0.0")
			{
				v_current = "8.5.0.0";
			}
			
			if (goodUpdate && v_current == "8.5.0.0")
			{
				v_current = "9.0.0.0";
			}
			
			if (goodUpdate && v_current == "9.0.0.0")
			{
				xd = TransformXML(xd, "MappingMapToUserSystems_v10.xslt");
				if (xd != null)
				{
					v_current = "10.0.0.0";
				}
				else
				{
					error = "Update_UserSystems > Error while updating previous 'UserSystems.xml' file to 10.0 schema";
					goodUpdate = false;
				}
			}
			
			if (goodUpdate && v_current == "10.0.0.0")
			{
				v_current = "10.1.0.0";
			}
			
			if (goodUpdate)
			{
				try { xd.Save(String.Format("{0}User{1}UserSystems.xml", path_Data, pathSeparator)); }
				catch (Exception)
				{
					error = "Update_UserSystems > Error while saving updated 'UserSystems.xml' file";
					goodUpdate = false;
				}
			}
			
			if (!goodUpdate)
			{
				// Only the message is logged, without exception details, before the default file
				// replaces the user's copy.
				LogError(error);
				if (!FileCopy(String.Format("{0}User{1}UserSystems.xml", path_InstallFiles, pathSeparator), String.Format("{0}User{1}UserSystems.xml", path_Data, pathSeparator), true))
				{
					LogError("Update_UserSystems > Error while replacing 'UserSystems.xml' file");
					result_fatalerror = new IntegrityCheckResult{_success = false, _log = result_log.ToString()};
					return false;
				}
			}
			
			return true;
		}
		#endregion
		
		#region Update_UserGroups
		/// <summary>
		/// Migrates User/UserGroups.xml; only the 8.5, 10.0 and 10.1 steps change content, and the
		/// rest only advance v_current. Failures fall back to InstallFiles/User/UserGroups.xml, and
		/// only a failed fallback copy is fatal.
		/// </summary>
		public bool Update_UserGroups(Version v)
		{
			bool goodUpdate = true;
			string error = "";
			
			string v_current = v.ToString();
			
			XmlDocument xd = new XmlDocument();
			try
			{
				using (XmlTextReader reader = new XmlTextReader(String.Format("{0}User{1}UserGroups.xml", path_Data, pathSeparator))) { reader.XmlResolver = null; xd.Load(reader); }
			}
			catch (Exception)
			{
				error = "Update_UserGroups > Error while loading previous 'UserGroups.xml' file";
				goodUpdate = false;
			}
			
			if (goodUpdate && v_current == "6.0.0.0")
			{
				v_current = "6.2.0.0";
			}
			
			if (goodUpdate && v_current == "6.2.0.0")
			{
				v_current = "6.3.0.0";
			}
			
			if (goodUpdate && v_current == "6.3.0.0")
			{
				v_current = "7.0.0.0";
			}
			
			if (goodUpdate && v_current == "7.0.0.0")
			{
				v_current = "7.1.0.0";
			}
			
			if (goodUpdate && v_current == "7.1.0.0")
			{
				v_current = "7.5.0.0";
			}
			
			if (goodUpdate && v_current == "7.5.0.0")
			{
				v_current = "7.6.0.0";
			}
			
			if (goodUpdate && v_current == "7.6.0.0")
			{
				v_current = "8.0.0.0";
			}

			if (goodUpdate && v_current == "8.0.0.0")
			{
				xd = TransformXML(xd, "MappingMapToUserGroups_v8_5.xslt");
				if (xd != null)
				{
					v_current = "8.5.0.0";
				}
				else
				{
					error = "Update_Settings > Error while updating previous 'UserGroups.xml' file to 8.5 schema";
					goodUpdate = false;
				}
			}
			
			if (goodUpdate && v_current == "8.5.0.0")
			{
				v_current = "9.0.0.0";
			}

			if (goodUpdate && v_current == "9.0.0.0")
			{
				xd = TransformXML(xd, "MappingMapToUserGroups_v10_0.xslt");
				if (xd != null)
				{
					v_current = "10.0.0.0";
				}
				else
				{
					error = "Update_Settings > Error while updating previous 'UserGroups.xml' file to 10.0 schema";
					goodUpdate = false;
				}
			}

			if (goodUpdate && v_current == "10.0.0.0")
			{
				xd = TransformXML(xd, "MappingMapToUserGroups_v10_1.xslt");
				if (xd != null)
				{
					v_current = "10.1.0.0";
				}
				else
				{
					error = "Update_Settings > Error while updating previous 'UserGroups.xml' file to 10.1 schema";
					goodUpdate = false;
				}
			}

			if (goodUpdate)
			{
				try { xd.Save(String.Format("{0}User{1}UserGroups.xml", path_Data, pathSeparator)); }
				catch (Exception)
				{
					error = "Update_UserGroups > Error while saving updated 'UserGroups.xml' file";
					goodUpdate = false;
				}
			}
			
			if (!goodUpdate)
			{
				LogError(error);
				if (!FileCopy(String.Format("{0}User{1}UserGroups.xml", path_InstallFiles, pathSeparator), String.Format("{0}User{1}UserGroups.xml", path_Data, pathSeparator), true))
				{
					LogError("Update_UserGroups > Error while replacing 'UserGroups.xml' file");
					result_fatalerror = new IntegrityCheckResult{_success = false, _log = result_log.ToString()};
					return false;
				}
			}
			
			return true;
		}
		#endregion
		
		#region Update_UserEmulators
		/// <summary>
		/// Walks UserEmulators.xml through the version chain with no transforms, so its effect is
		/// to load and save the file again; a file that does not parse is replaced with the
		/// InstallFiles default, and only a failed replacement copy is fatal.
		/// </summary>
		public bool Update_UserEmulators(Version v)
		{
			bool goodUpdate = true;
			string error = "";
			
			string v_current = v.ToString();
			
			XmlDocument xd = new XmlDocument();
			try
			{
				using (XmlTextReader reader = new XmlTextReader(String.Format("{0}User{1}UserEmulators.xml", path_Data, pathSeparator))) { reader.XmlResolver = null; xd.Load(reader); }
			}
			catch (Exception)
			{
				error = "Update_UserEmulators > Error while loading previous 'UserEmulators.xml' file";
				goodUpdate = false;
			}
			
			if (goodUpdate && v_current == "6.0.0.0")
			{
				v_current = "6.2.0.0";
			}
			
			if (goodUpdate && v_current == "6.2.0.0")
			{
				v_current = "6.3.0.0";
			}
			
			if (goodUpdate && v_current == "6.3.0.0")
			{
				v_current = "7.0.0.0";
			}
			
			if (goodUpdate && v_current == "7.0.0.0")
			{
				v_current = "7.1.0.0";
			}
			
			if (goodUpdate && v_current == "7.1.0.0")
			{
				v_current = "7.5.0.0";
			}
			
			if (goodUpdate && v_current == "7.5.0.0")
			{
				v_current = "7.6.0.0";
			}
			
			if (goodUpdate && v_current == "7.6.0.0")
			{
				v_current = "8.0.0.0";
			}
			
			if (goodUpdate && v_current == "8.0.0.0")
			{
				v_current = "8.5.0.0";
			}
			
			if (goodUpdate && v_current == "8.5.0.0")
			{
				v_current = "9.0.0.0";
			}

			if (goodUpdate && v_current == "9.0.0.0")
			{
				v_current = "10.0.0.0";
			}

			if (goodUpdate && v_current == "10.0.0.0")
			{
				v_current = "10.1.0.0";
			}

			if (goodUpdate)
			{
				try { xd.Save(String.Format("{0}User{1}UserEmulators.xml", path_Data, pathSeparator)); }
				catch (Exception)
				{
					error = "Update_UserEmulators > Error while saving updated 'UserEmulators.xml' file";
					goodUpdate = false;
				}
			}
			
			if (!goodUpdate)
			{
				LogError(error);
				if (!FileCopy(String.Format("{0}User{1}UserEmulators.xml", path_InstallFiles, pathSeparator), String.Format("{0}User{1}UserEmulators.xml", path_Data, pathSeparator), true))
				{
					LogError("Update_UserEmulators > Error while replacing 'UserEmulators.xml' file");
					result_fatalerror = new IntegrityCheckResult{_success = false, _log = result_log.ToString()};
					return false;
				}
			}
			
			return true;
		}
		#endregion
		
		/// <summary>
		/// Migrates every xmlout.xml found anywhere under Data/User, one file per folder that holds
		/// one.
		/// </summary>
		public void Update_XmlOut(Version version)
		{
			string[] treeFile = Directory.GetFiles(String.Format("{0}User{1}", path_Data, pathSeparator), "xmlout.xml", SearchOption.AllDirectories);
			foreach (string item in treeFile) Update_XmlOut_Item(item, version);
		}
		
		/// <summary>
		/// Migrates a single xmlout.xml through its own XSLT steps. Unlike the other files, one
		/// that fails to load, transform or save is deleted, not replaced with a default.
		/// </summary>
		public void Update_XmlOut_Item(string filePath, Version v)
		{
			bool goodUpdate = true;
			string error = "";
			string v_current = v.ToString();
			
			XmlDocument xd = new XmlDocument();
			try
			{
				using (XmlTextReader reader = new XmlTextReader(filePath)) { reader.XmlResolver = null; xd.Load(reader); }
			}
			catch (Exception)
			{
				error = "Update_XmlOut_Item > Error while loading " + filePath + " file";
				goodUpdate = false;
			}
			
			if (goodUpdate && v_current == "6.0.0.0")
			{
				xd = TransformXML(xd, "MappingMapToxmloutv6_2.xslt");
				if (xd != null)
				{
					v_current = "6.2.0.0";
				}
				else
				{
					error = "Update_XmlOut_Item > Error while updating " + filePath + " file to 6.2 schema";
					goodUpdate = false;
				}
			}
			
			if (goodUpdate && v_current == "6.2.0.0")
			{
				v_current = "6.3.0.0";
			}
			
			if (goodUpdate && v_current == "6.3.0.0")
			{
				v_current = "7.0.0.0";
			}

			if (goodUpdate && v_current == "7.0.0.0")
			{
				v_current = "7.1.0.0";
			}
			
			if (goodUpdate && v_current == "7.1.0.0")
			{
				v_current = "7.5.0.0";
			}

			if (goodUpdate && v_current == "7.5.0.0")
			{
				v_current = "7.6.0.0";
			}

			if (goodUpdate && v_current == "7.6.0.0")
			{
				xd = TransformXML(xd, "MappingMapToxmlout_v8_0.xslt");
				if (xd != null)
				{
					v_current = "8.0.0.0";
				}
				else
				{
					error = "Update_XmlOut_Item > Error while updating " + filePath + " file to 8.0 schema";
					goodUpdate = false;
				}
			}

			if (goodUpdate && v_current == "8.0.0.0")
			{
				xd = TransformXML(xd, "MappingMapToxmlout_v8_5.xslt");
				if (xd != null)
				{
					v_current = "8.5.0.0";
				}
				else
				{
					error = "Update_XmlOut_Item > Error while updating " + filePath + " file to 8.5 schema";
					goodUpdate = false;
				}
			}
			
			if (goodUpdate && v_current == "8.5.0.0")
			{
				v_current = "9.0.0.0";
			}
			
			if (goodUpdate && v_current == "9.0.0.0")
			{
				xd = TransformXML(xd, "MappingMapToxmlout_v10_0.xslt");
				if (xd != null)
				{
					v_current = "10.0.0.0";
				}
				else
				{
					error = "Update_XmlOut_Item > Error while updating " + filePath + " file to 10.0 schema";
					goodUpdate = false;
				}
			}
			
			if (goodUpdate && v_current == "10.0.0.0")
			{
				xd = TransformXML(xd, "MappingMapToxmlout_v10_1.xslt");
				if (xd != null)
				{
					v_current = "10.1.0.0";
				}
				else
				{
					error = "Update_XmlOut_Item > Error while updating " + filePath + " file to 10.1 schema";
					goodUpdate = false;
				}
			}
			
			if (goodUpdate)
			{
				// Saved in place only after every applicable step has succeeded.
				try { xd.Save(filePath); }
				catch (Exception)
				{
					error = "Update_XmlOut_Item > Error while saving updated " + filePath + " file";
					goodUpdate = false;
				}
			}
			
			if (!goodUpdate)
			{
				LogError(error);
				
				// Just delete file
				try { File.Delete(filePath); } catch (Exception) { LogError("Update_XmlOut_Item > Error while deleting " + filePath + " file"); }
			}
		}
		
		/// <summary>
		/// On update, every tempdb.xml under Data/User is deleted; nothing is migrated.
		/// </summary>
		public void Update_TempDB()
		{
			string[] treeFile = Directory.GetFiles(String.Format("{0}User{1}", path_Data, pathSeparator), "tempdb.xml", SearchOption.AllDirectories);
			foreach (string item in treeFile) Update_TempDB_Item(item);
		}
		
		public void Update_TempDB_Item(string filePath)
		{
			// Just delete file
			try { File.Delete(filePath); } catch (Exception) { LogError("Update_TempDB_Item > Error while deleting " + filePath + " file"); }
		}
		
		/// <summary>
		/// Runs the .ini conversions that apply to the installed version: the 6.0 rewrite only from
		/// 6.0, the 7.1 tagging from 7.1 or earlier, and the 10.1 merge into xmlout.xml from 10.0
		/// or earlier. It ignores their return values, and it leaves no state behind, since
		/// v_current is local.
		/// </summary>
		public void Update_IniFiles(Version v)
		{
			string v_current = v.ToString();
			
			if (v_current == "6.0.0.0")
			{
				Update_IniFiles_60();
				v_current = "6.2.0.0";
			}
			
			if (v_current == "6.2.0.0")
			{
				v_current = "6.3.0.0";
			}
			
			if (v_current == "6.3.0.0")
			{
				v_current = "7.0.0.0";
			}
			
			if (v_current == "7.0.0.0")
			{
				v_current = "7.1.0.0";
			}

			if (v_current == "7.1.0.0")
			{
				Update_IniFiles_71();
				v_current = "7.5.0.0";
			}
			
			if (v_current == "7.5.0.0")
			{
				v_current = "7.6.0.0";
			}
			
			if (v_current == "7.6.0.0")
			{
				v_current = "8.0.0.0";
			}
			
			if (v_current == "8.0.0.0")
			{
				v_current = "8.5.0.0";
			}
			
			if (v_current == "8.5.0.0")
			{
				v_current = "9.0.0.0";
			}
			
			if (v_current == "9.0.0.0")
			{
				v_current = "10.0.0.0";
			}

			if (v_current == "10.0.0.0")
			{
				Update_IniFiles_101();
				v_current = "10.1.0.0";
			}
		}
		
		/// <summary>
		/// For each folder under User that has an xmlout.xml, builds a map from each game's
		/// description to its name attribute, then rewrites favorites.ini, last10.ini and top10.ini
		/// in that folder so they list names in place of descriptions.
		/// </summary>
		public bool Update_IniFiles_60()
		{
			bool goodUpdate = true;
			string error = "";
			
			string[] treeFile = Directory.GetFiles(String.Format("{0}User{1}", path_Data, pathSeparator), "xmlout.xml", SearchOption.AllDirectories);
			foreach (string item in treeFile)
			{
				// Get directory path
				string pathDir = Path.GetDirectoryName(item) + pathSeparator;
				
				// The first game with a given description wins; later duplicates are ignored, so
				// two games that share a description both map to the first one's name.
				Dictionary<string, string> catverlist = new Dictionary<string, string>();
				
				XmlDocument xd = new XmlDocument();
				try
				{
					xd.XmlResolver = null;
					xd.Load(item);
					
					XmlNodeList games = xd.SelectNodes("dbase/game");
					foreach (XmlNode game in games)
					{
						// A game without a name attribute or description element throws, which
						// marks this folder as failed in the catch below.
						string romName      = game.Attributes["name"].Value;
						string description  = game.SelectSingleNode("description").InnerText;
						
						if (!catverlist.ContainsKey(description))
						{
							catverlist.Add(description, romName);
						}
					}
				}
				catch (Exception)
				{
					error = "Update_IniFiles_Item > (Files from v6.0) Error while loading from 'xmlout.xml' file";
					goodUpdate = false;
				}
				
				// goodUpdate is never reset inside the loop, so after one folder fails, later
				// folders still build their maps but do not get their .ini files rewritten; the
				// method returns false and logs only the last error.
				if (goodUpdate && catverlist.Count > 0)
				{
					try
					{
						// favorites.ini
						if (File.Exists(pathDir + "favorites.ini"))
						{
							// ReadIniFile returns an empty list for a file it cannot read, and the
							// Count check then leaves that file untouched.
							List<string> fileContent = ReadIniFile(pathDir + "favorites.ini");
							if (fileContent.Count > 0)
							{
								using (StreamWriter sw = new StreamWriter(pathDir + "favorites.ini"))
								{
									foreach (string fileContent_item in fileContent)
									{
										// Only lines that match a known description are written
										// back, so unmatched lines are dropped from the rewritten
										// file.
										if (catverlist.ContainsKey(fileContent_item))
										{
											sw.WriteLine(catverlist[fileContent_item]);
										}
									}
								}
							}
						}

						// last10.ini
						if (File.Exists(pathDir + "last10.ini"))
						{
							List<string> fileContent = ReadIniFile(pathDir + "last10.ini");
							if (fileContent.Count > 0)
							{
								using (StreamWriter sw = new StreamWriter(pathDir + "last10.ini"))
								{
									foreach (string fileContent_item in fileContent)
									{
										if (catverlist.ContainsKey(fileContent_item))
										{
											sw.WriteLine(catverlist[fileContent_item]);
										}
									}
								}
							}
						}

						// top10.ini
						if (File.Exists(pathDir + "top10.ini"))
						{
							List<string> fileContent = ReadIniFile(pathDir + "top10.ini");
							if (fileContent.Count > 0)
							{
								using (StreamWriter sw = new StreamWriter(pathDir + "top10.ini"))
								{
									foreach (string fileContent_item in fileContent)
									{
										// top10 lines have the form count=description. For "5=Some
										// Game" with the map entry "Some Game" to "somegame", the
										// line becomes "5=somegame". The split is on every '=', so
										// only the text up to a second '=' is used as the
										// description.
										if (fileContent_item.Contains("="))
										{
											string[] tokens = fileContent_item.Split('=');
											if (catverlist.ContainsKey(tokens[1]))
											{
												sw.WriteLine(tokens[0] + "=" + catverlist[tokens[1]]);
											}
										}
									}
								}
							}
						}
					}
					catch (Exception)
					{
						error = "Update_IniFiles_Item > (Files from v6.0) Error while updating .ini files from " + pathDir;
						goodUpdate = false;
					}
				}
			}
			
			if (!goodUpdate)
			{
				LogError(error);
				return false;
			}
			
			return true;
		}
		
		/// <summary>
		/// Appends "&lt;|&gt;" plus the containing folder name to every line of favorites.ini and
		/// last10.ini in each folder under User. For example, "somegame" in folder "abc" becomes
		/// "somegame&lt;|&gt;abc", the key format that Update_IniFiles_101 searches for.
		/// </summary>
		public bool Update_IniFiles_71()
		{
			bool goodUpdate = true;
			string error = "";
			
			string[] treeDir = Directory.GetDirectories(String.Format("{0}User{1}", path_Data, pathSeparator));
			foreach (string itemDir in treeDir)
			{
				try
				{
					string name         = Path.GetFileName(itemDir);
					
					// favorites.ini
					if (File.Exists(String.Format("{0}{1}favorites.ini", itemDir, pathSeparator)))
					{
						// The whole file is read into memory first, because the StreamWriter below
						// truncates the same path.
						List<string> fileContent = new List<string>();
						using (StreamReader sr = new StreamReader(String.Format("{0}{1}favorites.ini", itemDir, pathSeparator)))
						{
							string line;
							while ((line = sr.ReadLine()) != null)
							{
								fileContent.Add(line + "<|>" + name);
							}
						}
						using (StreamWriter sw = new StreamWriter(String.Format("{0}{1}favorites.ini", itemDir, pathSeparator)))
						{
							foreach (string fileContent_item in fileContent) sw.WriteLine(fileContent_item);
						}
					}

					// last10.ini
					if (File.Exists(String.Format("{0}{1}last10.ini", itemDir, pathSeparator)))
					{
						List<string> fileContent = new List<string>();
						using (StreamReader sr = new StreamReader(String.Format("{0}{1}last10.ini", itemDir, pathSeparator)))
						{
							string line;
							while ((line = sr.ReadLine()) != null)
							{
								fileContent.Add(line + "<|>" + name);
							}
						}
						using (StreamWriter sw = new StreamWriter(String.Format("{0}{1}last10.ini", itemDir, pathSeparator)))
						{
							foreach (string fileContent_item in fileContent) sw.WriteLine(fileContent_item);
						}
					}
				}
				catch (Exception)
				{
					// A failure in one folder is logged once, at the end, and the loop goes on
					// with the next folder; only the last error message is kept.
					error = "Update_IniFiles_Item > (Files from v7.1) Error while updating .ini files from " + itemDir;
					goodUpdate = false;
				}
			}
			
			if (!goodUpdate)
			{
				LogError(error);
				return false;
			}
			
			return true;
		}
		
		/// <summary>
		/// Encrypts the pass attribute of each Credentials/Credential element. The first exception,
		/// for example a credential without a pass attribute, silently stops the loop, leaving the
		/// remaining entries as they were.
		/// </summary>
		public XmlDocument Update_Settings_85(XmlDocument xd)
		{
			try
			{
				XmlNodeList nodList = xd.DocumentElement.SelectNodes("Credentials/Credential");
				foreach (XmlNode node in nodList)
				{
					node.Attributes["pass"].Value = Encrypt_Settings_85(node.Attributes["pass"].Value);
				}
			}
			catch (Exception) { }
			return xd;
		}
		/// <summary>
		/// Derives a 32-byte AES key and then a 16-byte IV from the passphrase and salt with
		/// Rfc2898DeriveBytes, encrypts the UTF-16 bytes of the text, and returns the result as
		/// Base64. If anything throws, the input is returned unchanged.
		/// </summary>
		private string Encrypt_Settings_85(string clearText)
		{
			string EncryptionKey = "ENCRYPTION_KEY_PLACEHOLDER";
			byte[] clearBytes = System.Text.Encoding.Unicode.GetBytes(clearText);
			try
			{
				using (Aes encryptor = Aes.Create())
				{
					Rfc2898DeriveBytes pdb = new Rfc2898DeriveBytes(EncryptionKey,
						new byte[] {0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
						0x00, 0x00, 0x00, 0x00, 0x00});
					encryptor.Key = pdb.GetBytes(32);
					encryptor.IV = pdb.GetBytes(16);
					using (MemoryStream ms = new MemoryStream())
					{
						// Disposing the CryptoStream flushes the final padded block into ms, so
						// ToArray must be called after this using block ends.
						using (CryptoStream cs = new CryptoStream(ms, encryptor.CreateEncryptor(), CryptoStreamMode.Write))
						{
							cs.Write(clearBytes, 0, clearBytes.Length);
						}
						clearText = Convert.ToBase64String(ms.ToArray());
					}
				}
			}
			catch (Exception) { }
			return clearText;
		}
		
		// Integrate favorites and tagged from INI to XML
		public bool Update_IniFiles_101()
		{
			bool goodUpdate = true;
			List<string> systemsList = new List<string>();
			
			try
			{
				XmlDocument xDoc = new XmlDocument();
				xDoc.XmlResolver = null;
				xDoc.Load(String.Format("{0}User{1}UserSystems.xml", path_Data, pathSeparator));
				XmlElement xElement = xDoc.DocumentElement;
				
				XmlNodeList xSysNodeList = xElement.SelectNodes("System");
				if (xSysNodeList.Count > 0)
				{
					// Each system's guid attribute also names its folder under User, which is how
					// the .ini and xmlout.xml paths below are built.
					for (int i = 0; i <= xSysNodeList.Count - 1; i++)
					{
						XmlNode node = xSysNodeList[i];
						string guid = node.Attributes["guid"].Value;
						systemsList.Add(guid);
					}
				}
			}
			catch (Exception)
			{
				LogError("Update_IniFiles_101 > Error while parsing 'UserSystems.xml' file");
				goodUpdate = false;
			}
			
			if (goodUpdate)
			{
				foreach (var guid in systemsList)
				{
					// If the 'xmlout.xml' file doesn't exist, then we don't need to update the favorites and tagged info
					if (File.Exists(String.Format("{0}User{1}{2}{3}xmlout.xml", path_Data, pathSeparator, guid, pathSeparator)))
					{
						// read "favorites.ini"
						List<string> fileContent_Fav = new List<string>();
						if (File.Exists(String.Format("{0}User{1}{2}{3}favorites.ini", path_Data, pathSeparator, guid, pathSeparator)))
						{
							fileContent_Fav = ReadIniFile(String.Format("{0}User{1}{2}{3}favorites.ini", path_Data, pathSeparator, guid, pathSeparator));
							// Both lists are sorted with the default string comparer so that
							// BinarySearch, which uses the same comparer, can look names up; a
							// missing .ini file leaves an empty list that matches nothing.
							fileContent_Fav.Sort();
						}
						
						// read "tagged.ini"
						List<string> fileContent_Tag = new List<string>();
						if (File.Exists(String.Format("{0}User{1}{2}{3}tagged.ini", path_Data, pathSeparator, guid, pathSeparator)))
						{
							fileContent_Tag = ReadIniFile(String.Format("{0}User{1}{2}{3}tagged.ini", path_Data, pathSeparator, guid, pathSeparator));
							fileContent_Tag.Sort();
						}
						
						// Integrate in XML
						try
						{	
							XmlDocument xDoc = new XmlDocument();
							xDoc.XmlResolver = null;
							xDoc.Load(String.Format("{0}User{1}{2}{3}xmlout.xml", path_Data, pathSeparator, guid, pathSeparator));
							XmlElement xElement = xDoc.DocumentElement;
							
							XmlNodeList xGameNodeList = xElement.SelectNodes("game");
							if (xGameNodeList.Count > 0)
							{
								for (int i = 0; i <= xGameNodeList.Count - 1; i++)
								{
									XmlNode node = xGameNodeList[i];
									// Builds the "name<|>guid" key that Update_IniFiles_71
									// appended to each line, so a plain name with no folder suffix
									// never matches.
									string stringToFind = node.Attributes["name"].Value + "<|>" + guid;
									
									// BinarySearch returns the index when found and a negative
									// number otherwise, so "> -1" means present. The favorite and
									// tagged attributes must already exist on the game: if one is
									// missing, the exception aborts this file before it is saved.
									if (fileContent_Fav.BinarySearch(stringToFind) > -1) node.Attributes["favorite"].Value = "True";
									if (fileContent_Tag.BinarySearch(stringToFind) > -1) node.Attributes["tagged"].Value = "True";
								}
								// Saved only when the file has at least one game element.
								xDoc.Save(String.Format("{0}User{1}{2}{3}xmlout.xml", path_Data, pathSeparator, guid, pathSeparator));
							}
						}
						catch (Exception)
						{
							LogError("Update_IniFiles_101 > Error while integrating favorites and tagged to xmlout.xml");
							// The loop goes on with the other systems; the false result is
							// returned but ignored by Update_IniFiles.
							goodUpdate = false;
						}
					}
				}
			}
			
			return goodUpdate;
		}
		
		//
		// Extra "Touch up" on xml output files
		//
		/// <summary>
		/// Applies extra treatment for the files (mostly change order / text).
		/// </summary>
		public bool Extra(Version v)
		{
			bool goodUpdate = true;
			
			string v_current = v.ToString();
			if (goodUpdate && v_current == "6.0.0.0")
			{
				v_current = "6.2.0.0";
			}
			
			if (goodUpdate && v_current == "6.2.0.0")
			{
				v_current = "6.3.0.0";
			}
			
			if (goodUpdate && v_current == "6.3.0.0")
			{
				v_current = "7.0.0.0";
			}

			if (goodUpdate && v_current == "7.0.0.0")
			{
				v_current = "7.1.0.0";
			}
			
			if (goodUpdate && v_current == "7.1.0.0")
			{
				v_current = "7.5.0.0";
			}

			if (goodUpdate && v_current == "7.5.0.0")
			{
				v_current = "7.6.0.0";
			}

			if (goodUpdate && v_current == "7.6.0.0")
			{
				try
				{
					// Open UserSystems.xml to treat
					XmlDocument xUserSysDoc = new XmlDocument();
					xUserSysDoc.XmlResolver = null;
					xUserSysDoc.Load(String.Format("{0}User{1}UserSystems.xml", path_Data, pathSeparator));
					XmlElement xUserSysElement = xUserSysDoc.DocumentElement;
					// Open 'Definition/Emulators.xml' to get the Emulator full name from user 'UserEmulators.xml'
					XmlDocument xEmuDoc = new XmlDocument();
					xEmuDoc.XmlResolver = null;
					// The emulator definitions are loaded from InstallFiles, not Data; failing to
					// load them sends the whole step to the fallback below.
					xEmuDoc.Load(String.Format("{0}Definition{1}Emulators.xml", path_InstallFiles, pathSeparator));
					XmlElement xEmuElement = xEmuDoc.DocumentElement;
					// Open 'UserEmulators.xml' to get the Emulator name
					XmlDocument xUserEmuDoc = new XmlDocument();
					xUserEmuDoc.XmlResolver = null;
					xUserEmuDoc.Load(String.Format("{0}User{1}UserEmulators.xml", path_Data, pathSeparator));
					XmlElement xUserEmuElement = xUserEmuDoc.DocumentElement;
					
					XmlNodeList xSysNodeList = xUserSysElement.SelectNodes("System");
					XmlNodeList xEmuNodeList = xEmuElement.SelectNodes("Emulator");
					
					if (xSysNodeList.Count > 0)
					{
						for (int i = 0; i <= xSysNodeList.Count - 1; i++)
						{
							XmlNode node = xSysNodeList[i];
							string system	= node.Attributes["name"].Value;
							// Every System must have a name attribute and an Emulator child, or
							// the exception triggers the fallback below for the whole file.
							string emulator	= node["Emulator"].InnerText;
							
							// System name
							if (system.StartsWith("Multi-system"))
							{
								system = "Arcade";
							}
							
							// Emulator full name
							if (emulator.Contains(" [Script]"))
							{
								emulator = emulator.Replace(" [Script]", "");
							}
							else if (emulator.StartsWith("RetroArch ["))
							{
								// "RetroArch [core]" splits into "RetroArch" and "core]", giving
								// "RetroArch (core)"; with no second token the name is plain
								// "RetroArch".
								string[] separator = { " [" };
								string[] tokens = emulator.Split(separator, StringSplitOptions.None);
								
								emulator = "RetroArch"; // Default
								if (tokens.Length > 1)
								{
									emulator = emulator + " (" + tokens[1].Replace("]", ")");
								}
							}
							else if (emulator.StartsWith("Application shortcut"))
							{
								emulator = "Cmd";
							}
							else if (emulator == "Gens / GS")
							{
								emulator = "GENS";
							}
							else if (emulator.StartsWith("Project 64 "))
							{
								// "Project 64 1.6" splits on "64 " into "Project " and "1.6",
								// giving "Project 64 (1.6)".
								string[] separator = { "64 " };
								string[] tokens = emulator.Split(separator, StringSplitOptions.None);
								
								emulator = "Project 64"; // Default
								if (tokens.Length > 1)
								{
									emulator = emulator + " (" + tokens[1] + ")"; // version at the end
								}
							}
							else if (emulator == "SSF [Script + DTlite]")
							{
								emulator = "SSF";
							}
							
							node["Emulator"].InnerText = emulator;
							node.Attributes["name"].Value = system;
						}
					}
					xUserSysDoc.Save(String.Format("{0}User{1}UserSystems.xml", path_Data, pathSeparator));
					v_current = "8.0.0.0";
				}
				catch (Exception)
				{
					LogError("Extra > Error while conforming previous 'UserSystems.xml' file to 8.0 schema");
					if (!FileCopy(String.Format("{0}User{1}UserSystems.xml", path_InstallFiles, pathSeparator), String.Format("{0}User{1}UserSystems.xml", path_Data, pathSeparator), true))
					{
						LogError("Extra > Error while replacing 'UserSystems.xml' file");
						result_fatalerror = new IntegrityCheckResult{_success = false, _log = result_log.ToString()};
						return false;
					}
				}
			}
			
			if (goodUpdate && v_current == "8.0.0.0")
			{
				v_current = "8.5.0.0";
			}
			
			if (goodUpdate && v_current == "8.5.0.0")
			{
				v_current = "9.0.0.0";
			}
			
			if (goodUpdate && v_current == "9.0.0.0")
			{
				v_current = "10.0.0.0";
			}

			if (goodUpdate && v_current == "10.0.0.0")
			{
				v_current = "10.1.0.0";
			}
			
			return true;
		}

		
		/// <summary>
		/// Applies an XSLT sheet embedded in the assembly to a document and returns the result as a
		/// new XmlDocument, or null after logging on any failure, including a sheet name that has
		/// no matching resource.
		/// </summary>
		public XmlDocument TransformXML(XmlDocument xd, string sXslPath)
		{
			try
			{
				//Load the XSL document
				XslCompiledTransform xslt = new XslCompiledTransform();
				//Load the XmlResolver to resolve the Imported XSLT file.
				MyXmlUrlResolver resolver = new MyXmlUrlResolver();

				// The resource name is "IntegrityCheck.XSLT." followed by the sheet file name;
				// GetManifestResourceStream returns null for an unknown name, which makes
				// XmlReader.Create throw and lands in the catch.
				using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("IntegrityCheck.XSLT." + sXslPath))
				using (XmlReader reader = XmlReader.Create(stream))
				{
					// TrustedXslt enables the document() function and embedded script in the
					// sheets, and the resolver serves their imports from assembly resources.
					xslt.Load(reader, XsltSettings.TrustedXslt, resolver);
				}
				
				// The new document shares the source's name table, and the transform writes
				// straight into it through the navigator's AppendChild writer.
				XmlDocument newXmlDoc = new XmlDocument(xd.CreateNavigator().NameTable);
				using (XmlWriter writer = newXmlDoc.CreateNavigator().AppendChild())
				{
					xslt.Transform(xd, null, writer, resolver);
				}
				return newXmlDoc;
			}
			catch (Exception ex)
			{
				LogError(ex, "TransformXML > Error while transforming with " + sXslPath);
				return null;
			}
		}
		
		// This class resolves the 'Import' statements in the XSL transform
		private class MyXmlUrlResolver : XmlUrlResolver
		{
			/// <summary>
			/// Serves an imported or included file from the first assembly resource whose name ends
			/// with "." plus the URI's file name, with the URI's local path as the reader's base
			/// URI; if none matches, resolution falls back to the standard XmlUrlResolver
			/// behaviour.
			/// </summary>
			public override object GetEntity(Uri absoluteUri, string role, Type ofObjectToReturn)
			{
				Assembly a = Assembly.GetExecutingAssembly();
				foreach (string item in a.GetManifestResourceNames())
				{
					if (item.EndsWith("." + Path.GetFileName(absoluteUri.OriginalString)))
					{
						Stream stream = a.GetManifestResourceStream(item);
						
						return XmlReader.Create(new StreamReader(stream), null, absoluteUri.LocalPath);
					}
				}
				
				return base.GetEntity(absoluteUri, role, ofObjectToReturn);
			}
		}
		
		/// <summary>
		/// Returns the lines of a text file. On an error it logs and returns the lines read before
		/// the failure, which is an empty list for a missing file.
		/// </summary>
		public List<string> ReadIniFile(string Path)
		{
			List<string> iniFileContent = new List<string>();
			try
			{
				using (StreamReader file = new StreamReader(Path))
				{
					string line;
					while ((line = file.ReadLine()) != null)
					{
						iniFileContent.Add(line);
					}
				}
			}
			catch (Exception ex)
			{
				LogError(ex, "ReadIniFile > Error while reading " + Path + " file");
			}
			
			return iniFileContent;
		}

		/// <summary>
		/// Copies a file from one file to another.
		/// </summary>
		/// <param name="source">Source file.</param>
		/// <param name="destination">File destination.</param>
		/// <param name="overwrite">Whether to overwrite or not.</param>
		/// <returns>True if file has been copied, false instead.</returns>
		private bool FileCopy(string source, string destination, bool overwrite)
		{
			try
			{
				// The destination folder is created first, so copies into folders that do not
				// exist yet succeed.
				Directory.CreateDirectory(Path.GetDirectoryName(destination));
				// With overwrite false, an existing destination makes File.Copy throw, so the
				// method logs an error and returns false even though the file is there.
				File.Copy(source, destination, overwrite);
				return true;
			}
			catch (Exception ex)
			{
				LogError(ex, "FileCopy > Error while copying from " + source + " to " + destination);
				return false;
			}
		}
		
		/// <summary>
		/// Copies a source directory (and subdirs) to a target.
		/// </summary>
		/// <param name="source">Source directory.</param>
		/// <param name="target">Destination directory.</param>
		/// <returns>True if source directory exists and has been copied, false instead.</returns>
		private bool DirectoryCopy(string source, string target)
		{
			if (!Directory.Exists(source)) return false;
			
			Stack<string> stack = new Stack<string>();
			stack.Push(source);
			while (stack.Count > 0)
			{
				string[] sourceDirs;
				string dir = stack.Pop();
				
				// Folders that cannot be listed are skipped silently, along with everything below
				// them, while the copy still reports success.
				try { sourceDirs = Directory.GetDirectories(dir); } catch (Exception) { continue; }
				
				string[] sourceFiles = null;
				try { sourceFiles = Directory.GetFiles(dir); } catch (Exception) { continue; }
				
				try
				{
					// Each target path is the source path with the source prefix replaced by the
					// target, so "src/a/b.txt" maps to "dst/a/b.txt".
					Directory.CreateDirectory(dir.Replace(source, target));
					foreach (string fileName in sourceFiles)
					{
						// A file that disappears between listing and copying is skipped; any other
						// copy error leaves this try and makes the whole copy fail.
						try { File.Copy(fileName, fileName.Replace(source, target), true); }
						catch (FileNotFoundException) { }
					}
				}
				catch (Exception)
				{
					return false;
				}
				
				foreach (string newDir in sourceDirs) stack.Push(newDir);
			}
			
			return true;
		}
		
		//
		// Logging stuff
		//
		public void LogError(Exception ex, string s)
		{
			// "hh" with "tt" gives a 12-hour clock with an AM/PM marker. The trailing NewLine plus
			// AppendLine leaves a blank line after each entry.
			string logMessage = String.Format("[{0}] [Error] {1}{2}",
			                                  DateTime.Now.ToString("dd/MM/yyyy hh:mm:ss tt"),
			                                  s,
			                                  Environment.NewLine);
			logMessage += "-----------------------------------------------------------" + Environment.NewLine;
			logMessage += String.Format("Message: {0}", ex.Message)                      + Environment.NewLine;
			logMessage += String.Format("StackTrace: {0}", ex.StackTrace)                + Environment.NewLine;
			logMessage += String.Format("Source: {0}", ex.Source)                        + Environment.NewLine;
			logMessage += String.Format("TargetSite: {0}", (ex.TargetSite == null ? "" : ex.TargetSite.Name)) + Environment.NewLine;
			logMessage += "-----------------------------------------------------------" + Environment.NewLine;
			result_log.AppendLine(logMessage);
		}
		
		/// <summary>
		/// Same timestamped format without exception details; used where there is no exception or
		/// where details were already logged.
		/// </summary>
		public void LogError(string s)
		{
			string logMessage = String.Format("[{0}] [Error] {1}{2}",
			                                  DateTime.Now.ToString("dd/MM/yyyy hh:mm:ss tt"),
			                                  s,
			                                  Environment.NewLine);
			result_log.AppendLine(logMessage);
		}
		
		/// <summary>
		/// Informational counterpart of LogError(string), used by Start to record the run's inputs.
		/// </summary>
		public void LogInfo(string s)
		{
			string logMessage = String.Format("[{0}] [Info] {1}{2}",
			                                  DateTime.Now.ToString("dd/MM/yyyy hh:mm:ss tt"),
			                                  s,
			                                  Environment.NewLine);
			result_log.AppendLine(logMessage);
		}
	}
}
