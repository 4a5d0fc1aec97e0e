/*
 * Runs IntegrityCheck end to end against a throwaway folder tree. Each test gets a random root
 * under the temp folder holding App and Roaming, with InstallFiles copied from the test build
 * output into App. A test seeds App/Data with Write, calls Start through Run, then reads Data back
 * with Read and Load to check what was installed, backed up, migrated or deleted. xUnit builds a
 * new instance per test, so the constructor and Dispose give every test its own tree and remove it
 * afterwards.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using mg_IntegrityCheck;
using Xunit;

namespace mg_IntegrityCheck.Tests
{
	public class IntegrityCheckTests : IDisposable
	{
		/// <summary>
		/// GetRandomFileName keeps repeated or parallel runs from sharing a root, which Dispose
		/// deletes recursively.
		/// </summary>
		private readonly string root = Path.Combine(Path.GetTempPath(), "ic_" + Path.GetRandomFileName());
		private readonly string app;
		private readonly string data;
		private readonly string roaming;
		
		public IntegrityCheckTests()
		{
			app		= Path.Combine(root, "App");
			data	= Path.Combine(app, "Data");
			roaming	= Path.Combine(root, "Roaming");
			// InstallFiles must sit beside the test assembly; Data is not created here, so a test
			// that writes nothing sees a fresh install.
			string installFiles = Path.Combine(AppContext.BaseDirectory, "InstallFiles");
			foreach (string file in Directory.GetFiles(installFiles, "*", SearchOption.AllDirectories))
			{
				string target = Path.Combine(app, "InstallFiles", Path.GetRelativePath(installFiles, file));
				Directory.CreateDirectory(Path.GetDirectoryName(target));
				File.Copy(file, target);
			}
		}
		
		public void Dispose()
		{
			Directory.Delete(root, true);
		}
		
		private IntegrityCheckResult Run(string version)
		{
			return new IntegrityCheck(app, roaming, new Version(version)).Start();
		}
		
		/// <summary>
		/// Creates missing parent folders, so a test can seed nested paths such as
		/// User/Sys/xmlout.xml before Start.
		/// </summary>
		private void Write(string relativePath, string content)
		{
			string path = Path.Combine(data, relativePath);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, content);
		}
		
		private string Read(string relativePath)
		{
			return File.ReadAllText(Path.Combine(data, relativePath));
		}
		
		private XmlDocument Load(string relativePath)
		{
			XmlDocument xd = new XmlDocument();
			xd.Load(Path.Combine(data, relativePath));
			return xd;
		}
		
		[Fact]
		public void FreshInstallCopiesInstallFiles()
		{
			IntegrityCheckResult result = Run("10.1");
			
			Assert.True(result._success, result._log);
			Assert.Equal("10.1", Load("Settings.xml").DocumentElement.GetAttribute("version"));
			Assert.True(File.Exists(Path.Combine(data, "User", "UserEmulators.xml")));
		}
		
		[Fact]
		public void InstallOverUnreadableDataBacksItUpThenEmptiesIt()
		{
			// A Settings.xml that doesn't parse leaves the installed version unknown.
			Write("Settings.xml", "not xml");
			Write(Path.Combine("Old", "file.txt"), "old");
			
			IntegrityCheckResult result = Run("10.1");
			
			Assert.True(result._success, result._log);
			// The backup lands in root/Backup, beside App, under the folder name "Unknown
			// version", and Data is emptied before the install files come in.
			Assert.Equal("old", File.ReadAllText(Path.Combine(root, "Backup", "Unknown version", "Old", "file.txt")));
			Assert.False(Directory.Exists(Path.Combine(data, "Old")));
			Assert.Equal("10.1", Load("Settings.xml").DocumentElement.GetAttribute("version"));
		}
		
		[Fact]
		public void DataFolderThatCannotBeMadeFails()
		{
			Directory.CreateDirectory(app);
			// A plain file at Data's path makes creating the folder fail, which Start reports by
			// returning false with DataFolder_Create_Error in the log.
			File.WriteAllText(data, "a file where Data should be");
			
			IntegrityCheckResult result = Run("10.1");
			
			Assert.False(result._success);
			Assert.Contains("DataFolder_Create_Error", result._log);
		}
		
		[Fact]
		public void InstalledVersionNotOlderLeavesDataAsItIs()
		{
			// The stored version equals the running one (10.1), so nothing is copied or migrated
			// and the exact text survives.
			string settings = "<Settings version=\"10.1\"><Mine /></Settings>";
			Write("Settings.xml", settings);
			
			IntegrityCheckResult result = Run("10.1");
			
			Assert.True(result._success, result._log);
			Assert.Equal(settings, Read("Settings.xml"));
			Assert.False(Directory.Exists(Path.Combine(data, "Definition")));
		}
		
		[Fact]
		public void UpdateFrom60MigratesEveryFile()
		{
			string system = Path.Combine("UserSystems", "Multi-system (MAME)");
			Write("Settings.xml", "<Settings><Credentials><Credential pass=\"secret\" /></Credentials></Settings>");
			Write(Path.Combine("GroupSystems", "GroupSystems.xml"), "<UserGroups />");
			Write(Path.Combine("UserSystems", "UserSystems.xml"), "<UserSystems><System name=\"Multi-system (MAME)\"><Emulator>RetroArch [Genesis]</Emulator></System></UserSystems>");
			Write(Path.Combine(system, "xmlout.xml"), "<dbase><game name=\"pacman\"><description>Pac-Man</description></game><game name=\"galaga\"><description>Galaga</description></game></dbase>");
			Write(Path.Combine(system, "favorites.ini"), "Pac-Man\n");
			Write(Path.Combine(system, "top10.ini"), "1=Pac-Man\n");
			Write(Path.Combine(system, "tempdb.xml"), "<tempdb />");
			
			IntegrityCheckResult result = Run("10.1");
			
			Assert.True(result._success, result._log);
			// No TransformXML error may reach the log during this migration.
			Assert.DoesNotContain("TransformXML", result._log);
			Assert.True(File.Exists(Path.Combine(root, "Backup", "6.0.0.0", "Settings.xml")));
			Assert.False(Directory.Exists(Path.Combine(data, "GroupSystems")));
			Assert.False(Directory.Exists(Path.Combine(data, "UserSystems")));
			Assert.True(File.Exists(Path.Combine(data, "User", "UserGroups.xml")));
			Assert.True(Directory.Exists(Path.Combine(data, "Definition")));
			
			XmlElement settings = Load("Settings.xml").DocumentElement;
			Assert.Equal("10.1", settings.GetAttribute("version"));
			// The plain pass is stored encrypted after migration; Decrypt below reverses it.
			Assert.Equal("secret", Decrypt(((XmlElement)settings.SelectSingleNode("Credentials/Credential")).GetAttribute("pass")));
			
			XmlElement node = (XmlElement)Load(Path.Combine("User", "UserSystems.xml")).DocumentElement.SelectSingleNode("System");
			// The system is renamed to Arcade while guid keeps the old name, and the emulator's
			// square brackets become parentheses.
			Assert.Equal("Arcade", node.GetAttribute("name"));
			Assert.Equal("RetroArch (Genesis)", node["Emulator"].InnerText);
			Assert.Equal("Multi-system (MAME)", node.GetAttribute("guid"));
			
			string folder = Path.Combine("User", "Multi-system (MAME)");
			XmlDocument xmlout = Load(Path.Combine(folder, "xmlout.xml"));
			// favorites.ini lists descriptions: the game matching one is marked True and every
			// other game False, while top10.ini entries switch from description to game name.
			Assert.Equal("True", ((XmlElement)xmlout.SelectSingleNode("dbase/game[@name='pacman']")).GetAttribute("favorite"));
			Assert.Equal("False", ((XmlElement)xmlout.SelectSingleNode("dbase/game[@name='galaga']")).GetAttribute("favorite"));
			Assert.Equal("1=pacman", Read(Path.Combine(folder, "top10.ini")).Trim());
			Assert.False(File.Exists(Path.Combine(data, folder, "tempdb.xml")));
		}
		
		// The pass is encrypted with the data's own derivation: 32 key bytes, then 16 IV bytes.
		private static string Decrypt(string cipherText)
		{
			// PBKDF2 with SHA-1 and 1000 iterations yields 48 bytes, exactly the split below.
			byte[] derived = Rfc2898DeriveBytes.Pbkdf2("ENCRYPTION_KEY_PLACEHOLDER", new byte[13], 1000, HashAlgorithmName.SHA1, 48);
			using (Aes aes = Aes.Create())
			{
				aes.Key = derived[..32];
				aes.IV = derived[32..];
				byte[] cipher = Convert.FromBase64String(cipherText);
				// The cipher text carries no IV of its own, so the derived IV is passed; the
				// plaintext is UTF-16, hence Encoding.Unicode.
				return Encoding.Unicode.GetString(aes.DecryptCbc(cipher, aes.IV));
			}
		}
		
		[Fact]
		public void UnreadableOrIncompleteUserDataFallsBack()
		{
			string defaultSystems = File.ReadAllText(Path.Combine(app, "InstallFiles", "User", "UserSystems.xml"));
			Write("Settings.xml", "<Settings version=\"10.0\" />");
			// Unclosed root elements: the broken UserSystems.xml is replaced by the install
			// default and the broken xmlout.xml is deleted, yet Start still succeeds.
			Write(Path.Combine("User", "UserSystems.xml"), "<UserSystems>");
			Write(Path.Combine("User", "Sys", "xmlout.xml"), "<dbase>");
			
			IntegrityCheckResult result = Run("10.1");
			
			Assert.True(result._success, result._log);
			Assert.Equal(defaultSystems, Read(Path.Combine("User", "UserSystems.xml")));
			Assert.False(File.Exists(Path.Combine(data, "User", "Sys", "xmlout.xml")));
			
			// In 7.6 data, Extra needs each System's Emulator.
			Directory.Delete(data, true);
			// Wiping Data first lets the second Run start again from a clean 7.6 layout.
			Write("Settings.xml", "<Settings version=\"7.6\" />");
			Write(Path.Combine("User", "UserSystems.xml"), "<UserSystems><System name=\"Sys\" /></UserSystems>");
			
			result = Run("10.1");
			
			Assert.True(result._success, result._log);
			// Extra's failure is logged but not fatal, and UserSystems.xml still falls back to the
			// default.
			Assert.Contains("Extra > Error", result._log);
			Assert.Equal(defaultSystems, Read(Path.Combine("User", "UserSystems.xml")));
		}
		
		[Fact]
		public void HelpersLogTheirErrors()
		{
			IntegrityCheck check = new IntegrityCheck(app, roaming, new Version("10.1"));
			XmlDocument xd = new XmlDocument();
			xd.LoadXml("<Settings />");
			
			// Called before Start, both return empty results, null and an empty collection, and
			// record the failure on the instance, so the log Start returns still names both files.
			Assert.Null(check.TransformXML(xd, "Missing.xslt"));
			Assert.Empty(check.ReadIniFile(Path.Combine(root, "missing.ini")));
			
			string log = check.Start()._log;
			Assert.Contains("Missing.xslt", log);
			Assert.Contains("missing.ini", log);
		}
	}
}
