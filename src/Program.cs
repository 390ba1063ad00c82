/*
 * A WPF setup window that activates a licence with an online service and then installs an
 * application for the current Windows account. At startup it restores or creates an installation
 * identity, kept DPAPI-protected under Storage, that ties later requests to this PC. PollFresh
 * posts the typed key with that identity and stores the reply in approved and licenceText.
 * ActivateLicenceAsync runs PollFresh only to reveal the install button, and Install runs it again
 * to get a package key and manifest. Install downloads and checks each part, verifies and decrypts
 * the whole package, extracts it into a staging folder, adds local configuration files, moves the
 * result to Target and adds a desktop shortcut.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;

namespace ElreLia
{
	/// <summary>
	/// The fields form one shared state. The constructor fills saved, PollFresh fills approved and
	/// licenceText, and Install reads them all.
	/// </summary>
	public class SetupWindow : Window
	{
		readonly JavaScriptSerializer json = new JavaScriptSerializer();
		/// <summary>
		/// Redirects are turned off, so any 3xx reply counts as a failure in Send. A request that
		/// runs past 90 seconds surfaces as the TaskCanceledException that ActivateLicenceAsync
		/// reports separately.
		/// </summary>
		readonly HttpClient http;
		readonly System.Windows.Controls.PasswordBox password = new System.Windows.Controls.PasswordBox();
		readonly System.Windows.Controls.PasswordBox confirm = new System.Windows.Controls.PasswordBox();
		readonly System.Windows.Controls.TextBlock status = new System.Windows.Controls.TextBlock{TextWrapping=TextWrapping.Wrap,FontSize=18,Foreground=System.Windows.Media.Brushes.DarkSlateGray,Margin=new Thickness(0,18,0,18)};
		readonly System.Windows.Controls.Button request = new System.Windows.Controls.Button{Content="ACTIVATE LICENCE",Height=52,FontSize=17};
		readonly System.Windows.Controls.Button install = new System.Windows.Controls.Button{Content="INSTALL ALVIZO",Height=52,FontSize=18,Visibility=Visibility.Collapsed};
		/// <summary>
		/// Each flag is set before the first await and cleared in a finally block. A second click
		/// or Return press during that time returns at once, and installing also cancels window
		/// closing.
		/// </summary>
		bool installing, activating;
		/// <summary>
		/// approved holds the last approved reply and is reset to null on activation failure, which
		/// makes Install return without doing anything.
		/// </summary>
		SavedRequest saved; StatusReply approved;
		readonly System.Windows.Controls.TextBox activationKey = new System.Windows.Controls.TextBox();
		/// <summary>
		/// Written verbatim to licence-token.json during Install.
		/// </summary>
		string licenceText;
		/// <summary>
		/// Storage holds the identity file and the temporary staging folders. Target is the final
		/// install folder; both sit under the same per-user ALVIZO folder.
		/// </summary>
		string Storage { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ALVIZO", "Setup"); } }
		string Target { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ALVIZO", "Kiosk"); } }

		/// <summary>
		/// With preview set, nothing is read from or written to disk, so saved stays null and both
		/// activation and install stop early.
		/// </summary>
		public SetupWindow(bool preview = false)
		{
			http = new HttpClient(new HttpClientHandler{AllowAutoRedirect=false}) {Timeout=TimeSpan.FromSeconds(90)};
			Title = "ElreLia - 2026.11.15.2";
			Width=780; Height=780;
			// The window is capped at the work area less 16 pixels, but the caps never drop below
			// 400 high or 340 wide.
			MaxHeight=Math.Max(400,SystemParameters.WorkArea.Height-16);
			MaxWidth=Math.Max(340,SystemParameters.WorkArea.Width-16);
			WindowStartupLocation=WindowStartupLocation.CenterScreen;
			Background=new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(245,250,249));
			var page = new System.Windows.Controls.StackPanel{Margin=new Thickness(28)};
			Content=new System.Windows.Controls.ScrollViewer{Content=page,VerticalScrollBarVisibility=System.Windows.Controls.ScrollBarVisibility.Auto};
			page.Children.Add(new System.Windows.Controls.TextBlock{Text="ELRELIA",FontSize=30,FontWeight=FontWeights.Bold,Foreground=System.Windows.Media.Brushes.Teal});
			page.Children.Add(new System.Windows.Controls.TextBlock{Text="Enter the activation key supplied by ALVIZO to install on this PC.",TextWrapping=TextWrapping.Wrap,FontSize=21,Margin=new Thickness(0,10,0,14)});
			page.Children.Add(new System.Windows.Controls.TextBlock{Text="Computer: "+Environment.MachineName,FontSize=16});
			Field(page,"Product activation key",activationKey);
			request.Click+=async delegate{await ActivateLicenceAsync();};
			// Return in the key box takes the same path as the button. Handled stops the key press
			// from being processed further.
			activationKey.KeyDown+=async delegate(object sender,System.Windows.Input.KeyEventArgs e){if(e.Key==System.Windows.Input.Key.Return){e.Handled=true;await ActivateLicenceAsync();}};
			page.Children.Add(request);
			page.Children.Add(status);
			Field(page,"New local machine password (8-128 characters)",password);
			Field(page,"Confirm local machine password",confirm);
			var keys = new System.Windows.Controls.Button{Content="ON-SCREEN KEYBOARD",Height=38,Margin=new Thickness(0,12,0,12)};
			// Process.Start throws if osk.exe cannot be started, and the message then points the
			// user to the accessibility settings.
			keys.Click+=delegate{try{Process.Start("osk.exe");}catch{MessageBox.Show("Enable the on-screen keyboard in Windows Accessibility settings.");}};
			page.Children.Add(keys);
			page.Children.Add(install);
			install.Click+=async delegate{await Install();};
			Closing+=(s,e)=>{if(installing) e.Cancel=true;};
			if(!preview)
			{
				// Resume runs first. If it leaves saved null, a new 32-character hex installation
				// ID is made and saved at once, so later runs reuse it.
				Resume();
				if(saved==null){saved=new SavedRequest{InstallationId=Guid.NewGuid().ToString("N"),MachineHash=Program.MachineHash(),PackageVersion="2026.11.15.2"};Save();}
				status.Text="Paste your key, then tap ACTIVATE LICENCE. Internet is required. Setup build 2026.11.15.2.";
			}
		}

		async Task ActivateLicenceAsync()
		{
			if(activating||installing) return;
			activating=true;
			request.IsEnabled=false;activationKey.IsEnabled=false;request.Content="ACTIVATING...";
			status.Foreground=System.Windows.Media.Brushes.DarkSlateGray;
			status.Text="Checking your licence online. Please wait...";status.BringIntoView();
			// Reached only when PollFresh did not throw, so approved is a reply with state
			// Approved.
			try{await PollFresh();install.Visibility=Visibility.Visible;status.Foreground=System.Windows.Media.Brushes.DarkGreen;status.Text=approved.message+" Enter your local machine password below, then tap INSTALL ALVIZO.";MessageBox.Show(this,status.Text,"ALVIZO - Licence activated",MessageBoxButton.OK,MessageBoxImage.Information);password.BringIntoView();password.Focus();}
			catch(TaskCanceledException){ActivationError("The activation service did not respond in time. Check this PC's internet connection and try again.");}
			catch(Exception ex){ActivationError(ex.Message);}
			finally{activating=false;request.IsEnabled=true;activationKey.IsEnabled=true;request.Content="ACTIVATE LICENCE";}
		}

		/// <summary>
		/// Clearing approved and hiding the install button keeps Install from using a licence that
		/// a later check rejected.
		/// </summary>
		void ActivationError(string message)
		{
			approved=null;install.Visibility=Visibility.Collapsed;status.Foreground=System.Windows.Media.Brushes.DarkRed;
			status.Text="Activation failed: "+message;status.BringIntoView();
			MessageBox.Show(this,status.Text,"ALVIZO - Activation failed",MessageBoxButton.OK,MessageBoxImage.Warning);
		}

		void Field(System.Windows.Controls.Panel panel, string label, System.Windows.Controls.Control field)
		{
			panel.Children.Add(new System.Windows.Controls.TextBlock{Text=label,FontSize=17,Margin=new Thickness(0,12,0,5)});
			field.Height=40;field.FontSize=20;
			// 128 matches the upper password length that Install checks, so the box cannot accept
			// a longer value.
			if(field is System.Windows.Controls.PasswordBox passwordBox) passwordBox.MaxLength=128;
			if(field is System.Windows.Controls.TextBox textBox) textBox.MaxLength=254;
			panel.Children.Add(field);
		}

		void Save()
		{
			Directory.CreateDirectory(Storage);
			// The identity is stored as JSON protected with DPAPI in CurrentUser scope, so only
			// the same Windows user on this PC can read it back.
			File.WriteAllBytes(Path.Combine(Storage,"activation-identity.dpapi"),ProtectedData.Protect(Encoding.UTF8.GetBytes(json.Serialize(saved)),null,DataProtectionScope.CurrentUser));
		}
		/// <summary>
		/// Loads the saved identity if the file exists. The record is dropped if its machine hash
		/// no longer matches this PC's name hash or its ID is not 32 lowercase hex characters;
		/// saved then stays null and the constructor creates a new one. Read or decrypt errors are
		/// caught here.
		/// </summary>
		void Resume()
		{
			try
			{
				var path = Path.Combine(Storage,"activation-identity.dpapi");if(!File.Exists(path))return;
				var readSaved = json.Deserialize<SavedRequest>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path),null,DataProtectionScope.CurrentUser)));
				if(readSaved.MachineHash!=Program.MachineHash()||!System.Text.RegularExpressions.Regex.IsMatch(readSaved.InstallationId??"","^[a-f0-9]{32}$"))return;
				readSaved.PackageVersion="2026.11.15.2";saved=readSaved;Save();status.Text="PC identity restored.";
			}
			catch{status.Text="Previous setup request could not be read. Contact ALVIZO for assistance.";}
		}

		/// <summary>
		/// Posts body as JSON to the service path. Any non-success status throws, with the body as
		/// the message if it is under 600 characters and a generic message otherwise.
		/// </summary>
		async Task<string> Send(string path, object body, bool authenticated)
		{
			using(var message=new HttpRequestMessage(HttpMethod.Post,"https://www.activation-service.example"+path))
			{
				message.Content=new StringContent(json.Serialize(body),Encoding.UTF8,"application/json");
				using(var response = await http.SendAsync(message))
				{
					var text=await response.Content.ReadAsStringAsync();
					if(!response.IsSuccessStatusCode) throw new Exception(text.Length<600?text:"ALVIZO activation service unavailable. Please retry.");
					return text;
				}
			}
		}

		/// <summary>
		/// Each step must pass before the next one runs. Any exception stops the install, and
		/// finally deletes the staging folder, so Target receives only a complete, verified tree.
		/// </summary>
		async Task Install()
		{
			if(approved==null||saved==null)return;
			// Example: a password of seven characters, or two boxes that differ, stops here before
			// anything is downloaded.
			if(string.IsNullOrWhiteSpace(password.Password)||password.Password.Length<8||password.Password.Length>128||password.Password!=confirm.Password)
			{status.Text="Enter matching local machine passwords, 8-128 characters.";MessageBox.Show(this,status.Text,"ElreLia");return;}
			if(File.Exists(Path.Combine(Target,"ALVIZO.exe")))
			{status.Text="ALVIZO is already installed for this Windows account. Existing records were not overwritten.";return;}
			installing=true;install.IsEnabled=false;request.IsEnabled=false;activationKey.IsEnabled=false;string stagingFolder=null;
			try
			{
				// Activation is repeated so the package key and manifest come from a fresh
				// approved reply.
				await PollFresh();var manifest=approved.manifest;
				// The manifest must name this build's version, have between 1 and 32 parts, and
				// give a total size of 1 to 300,000,000 bytes.
				if(manifest==null||manifest.version!="2026.11.15.2"||manifest.parts==null||manifest.parts.Length==0||manifest.parts.Length>32||manifest.size<1||manifest.size>300000000)throw new Exception("Package manifest is invalid.");
				// The GUID gives each attempt its own folder, and finally deletes only folders
				// under Storage.
				stagingFolder=Path.Combine(Storage,"staging-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(stagingFolder);
				var encrypted=Path.Combine(stagingFolder,"package.enc");
				using(var output=File.Create(encrypted))
				{
					for(var partIndex=0;partIndex<manifest.parts.Length;partIndex++)
					{
						var part=manifest.parts[partIndex];
						// Each part must match the fixed asset path pattern and be 1 to 9,000,000
						// bytes. Thirty-two parts of the largest size come to 288,000,000 bytes,
						// within the manifest cap.
						if(!System.Text.RegularExpressions.Regex.IsMatch(part.path,"^/installer-assets/2026\\.11\\.5\\.27/part-[0-9]{3}\\.bin$")||part.size<1||part.size>9000000)throw new Exception("Invalid package part.");
						status.Text="Downloading ALVIZO: "+(partIndex+1)+" / "+manifest.parts.Length;
						var bytes = await http.GetByteArrayAsync("https://www.activation-service.example"+part.path);
						// A part must have exactly its stated length and SHA-256 before it is
						// appended. Parts are written in manifest order into one file.
						if(bytes.Length!=part.size || !Program.Equal(Program.Hex(Program.Hash(bytes)),part.sha256))throw new Exception("Downloaded package failed verification.");
						await output.WriteAsync(bytes,0,bytes.Length);
					}
				}
				// The concatenated parts must add up exactly to the manifest's total size.
				if(new FileInfo(encrypted).Length!=manifest.size)throw new Exception("Incomplete package download.");
				var key=Convert.FromBase64String(approved.key);if(key.Length!=32)throw new Exception("Invalid package authorisation.");
				// The HMAC covers the whole encrypted file, IV included, using a key derived with
				// the label "mac". It is checked before any decryption takes place.
				using(var hmac=new HMACSHA256(Program.Derive(key,"mac")))using(var input=File.OpenRead(encrypted))if(!Program.Equal(Program.Hex(hmac.ComputeHash(input)),manifest.hmac))throw new Exception("Package integrity verification failed.");
				var zip=Path.Combine(stagingFolder,"application.zip");
				// The first 16 bytes of the file are the IV. The CryptoStream then reads the
				// remaining ciphertext from that position and decrypts it with AES-CBC, PKCS7
				// padding and the key derived with "enc".
				using(var aes=Aes.Create()){aes.Key=Program.Derive(key,"enc");aes.Mode=CipherMode.CBC;aes.Padding=PaddingMode.PKCS7;using(var input=File.OpenRead(encrypted)){var iv=new byte[16];if(input.Read(iv,0,16)!=16)throw new Exception("Invalid package IV.");aes.IV=iv;using(var stream=new CryptoStream(input,aes.CreateDecryptor(),CryptoStreamMode.Read))using(var output=File.Create(zip))await stream.CopyToAsync(output);}}
				// The package key is wiped once decryption is done. The decrypted archive must
				// then match the manifest's SHA-256.
				Array.Clear(key,0,key.Length);approved.key=null;using(var input=File.OpenRead(zip))using(var sha=SHA256.Create())if(!Program.Equal(Program.Hex(sha.ComputeHash(input)),manifest.sha256))throw new Exception("Application archive verification failed.");
				status.Text="Installing ALVIZO…";
				var staging=Path.Combine(stagingFolder,"application");Directory.CreateDirectory(staging);
				using(var archive=System.IO.Compression.ZipFile.OpenRead(zip))foreach(var entry in archive.Entries)
				{
					// Every entry must resolve inside the staging folder. An entry such as
					// "../x.exe" resolves outside it and stops the install.
					var destination=Path.GetFullPath(Path.Combine(staging,entry.FullName));if(!destination.StartsWith(Path.GetFullPath(staging)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new Exception("Unsafe archive path.");
					// Names ending in "/" are folder entries. Files are extracted without
					// overwrite, so a repeated entry name throws.
					if(entry.FullName.EndsWith("/"))Directory.CreateDirectory(destination);else{Directory.CreateDirectory(Path.GetDirectoryName(destination));entry.ExtractToFile(destination,false);}
				}
				if(!File.Exists(Path.Combine(staging,"ALVIZO.exe")))throw new Exception("Application executable missing.");
				// The password boxes are cleared once the hash is written, so the plain text does
				// not stay in the window.
				WriteAdmin(password.Password,staging);password.Clear();confirm.Clear();
				File.WriteAllText(Path.Combine(staging,"computer-identity.json"),json.Serialize(new{Name="Site kiosk",saved.Company,saved.Mcc,saved.InstallationId}));
				File.WriteAllText(Path.Combine(staging,"licence-token.json"),licenceText);
				// The key is stored in the same normalised upper-case form that was sent for
				// activation, protected for the current user.
				File.WriteAllBytes(Path.Combine(staging,"activation-key.dpapi"),ProtectedData.Protect(Encoding.UTF8.GetBytes(activationKey.Text.Trim().ToUpperInvariant()),null,DataProtectionScope.CurrentUser));
				File.WriteAllText(Path.Combine(staging,"fingerprint-reader.json"),json.Serialize(new{Enabled=false,BookingEnabled=true,FingerprintPort="COM5",BookingPort="COM5",Baud=57600}));
				Directory.CreateDirectory(Path.GetDirectoryName(Target));
				// Target must be absent or empty. An empty folder is removed because
				// Directory.Move needs a destination that does not exist.
				if(Directory.Exists(Target))if(Directory.EnumerateFileSystemEntries(Target).Any())throw new Exception("Target folder is not empty. No existing files were changed.");
				if(Directory.Exists(Target))Directory.Delete(Target);
				Directory.Move(staging,Target);
				// The shortcut is made through the WScript.Shell COM object, using late binding.
				dynamic shell=Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
				dynamic link=shell.CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"ALVIZO.lnk"));
				link.TargetPath=Path.Combine(Target,"ALVIZO.exe");link.WorkingDirectory=Target;link.Save();
				status.Text="ALVIZO installed with your product licence. Open the desktop shortcut when ready to configure hardware.";
				install.Visibility=Visibility.Collapsed;
			}
			catch(Exception ex){status.Text="Installation stopped: "+ex.Message+" No automatic retry or program start.";}
			finally
			{
				installing=false;install.IsEnabled=true;request.IsEnabled=true;activationKey.IsEnabled=true;
				// Cleanup runs on success and on failure. It deletes only a path that resolves
				// under Storage, and any deletion error is ignored.
				if(stagingFolder!=null && Directory.Exists(stagingFolder))
				{
				    try {
				        var staging = Path.GetFullPath(stagingFolder);
				        var parent = Path.GetFullPath(Storage) + Path.DirectorySeparatorChar;
				        if(staging.StartsWith(parent, StringComparison.OrdinalIgnoreCase))
				            Directory.Delete(staging, true);
				    } catch {}
				}
			}
		}

		/// <summary>
		/// Normalises the key shown in the box, then sends it with the upper-cased machine hash,
		/// the installation ID and the computer name. Any reply that is not Approved with a grant
		/// and a licence throws, and approved keeps that rejected reply until the caller handles
		/// it.
		/// </summary>
		async Task PollFresh()
		{
			if(saved==null)throw new Exception("This PC identity could not be read. Close and reopen Setup.");
			activationKey.Text=Program.ActivationKey(activationKey.Text);
			approved = json.Deserialize<StatusReply>(await Send("/api/licences/activate",new{ActivationCode=activationKey.Text.Trim(),MachineHash=Program.MachineHash().ToUpperInvariant(),InstallationId=saved.InstallationId,ComputerName=Environment.MachineName},false));
			if(approved.state!="Approved"||approved.grant==null||string.IsNullOrWhiteSpace(approved.licence))throw new Exception("Valid activation key required.");
			// Company and Mcc are copied into saved only in memory. Install later writes them to
			// computer-identity.json.
			licenceText=approved.licence;saved.Company=approved.grant.Company;saved.Mcc=approved.grant.Mcc;
		}

		/// <summary>
		/// Stores a PBKDF2 (SHA-256) verifier, never the password itself. It uses a random 16-byte
		/// salt and 210,000 iterations and keeps a 32-byte hash, with salt and hash written as hex.
		/// </summary>
		void WriteAdmin(string value, string folder)
		{
			var salt=new byte[16];
			using(var rng=RandomNumberGenerator.Create()) rng.GetBytes(salt);
			using(var derive=new Rfc2898DeriveBytes(value,salt,210000,HashAlgorithmName.SHA256))
				File.WriteAllText(Path.Combine(folder,"admin-credential.json"),json.Serialize(new{Version=1,Iterations=210000,Salt=Program.Hex(salt),Hash=Program.Hex(derive.GetBytes(32))}));
		}
	}

	/// <summary>
	/// Shared helpers for hashing, hex encoding, comparison, key derivation and key normalisation,
	/// plus the entry point that shows SetupWindow.
	/// </summary>
	public static class Program
	{
		[STAThread]
		public static void Main(){new Application().Run(new SetupWindow());}

		// This PC's identity is the SHA-256 of its name, so it is the same on every call and run here.
		public static string MachineHash(){return Hex(Hash(Encoding.UTF8.GetBytes(Environment.MachineName)));}
		public static byte[] Hash(byte[] data){using(var sha=SHA256.Create())return sha.ComputeHash(data);}
		/// <summary>
		/// Each byte becomes two lowercase hex digits, so a 32-byte SHA-256 digest gives 64
		/// characters.
		/// </summary>
		public static string Hex(byte[] data){return string.Concat(data.Select(b=>b.ToString("x2")));}

		// Every character is compared whatever the result, so the time taken tells nothing of
		// where a digest or MAC differs.
		public static bool Equal(string computed, string expected)
		{
			if(string.IsNullOrEmpty(computed)||string.IsNullOrEmpty(expected)||computed.Length!=expected.Length)return false;
			// Both sides are lower-cased, so "AB12" and "ab12" give a difference of 0 and compare
			// equal.
			var difference=0;for(var i=0;i<computed.Length;i++)difference|=char.ToLowerInvariant(computed[i])^char.ToLowerInvariant(expected[i]);
			return difference==0;
		}

		// A 32-byte key for one purpose ("mac", "enc"): HMAC-SHA256 of the label, keyed with the package key.
		public static byte[] Derive(byte[] key, string label){using(var hmac=new HMACSHA256(key))return hmac.ComputeHash(Encoding.UTF8.GetBytes(label));}

		// A pasted key brings spaces and line breaks: all white space is dropped and the rest upper-cased.
		public static string ActivationKey(string text){return new string(text.Where(c=>!char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();}
	}

	/// <summary>
	/// The identity persisted by Save. InstallationId and MachineHash come from setup, and Company
	/// and Mcc come from the approved grant.
	/// </summary>
	public class SavedRequest
	{
		public string InstallationId, MachineHash, PackageVersion, Company, Mcc;
	}

	// The activation service's reply, with its member names as JavaScriptSerializer reads them.
	public class StatusReply
	{
		public string state, message, licence, key;
		public StatusGrant grant;
		public PackageManifest manifest;
	}

	/// <summary>
	/// The licensee details taken from an approved reply.
	/// </summary>
	public class StatusGrant
	{
		public string Company, Mcc;
	}

	/// <summary>
	/// size is the total encrypted length, hmac is checked over the encrypted file, and sha256
	/// covers the decrypted archive. The digests are compared as hex text.
	/// </summary>
	public class PackageManifest
	{
		public string version, hmac, sha256;
		public long size;
		public PackagePart[] parts;
	}

	/// <summary>
	/// One downloaded slice of the encrypted package, checked for its length and SHA-256 before it
	/// is used.
	/// </summary>
	public class PackagePart
	{
		public string path, sha256;
		public long size;
	}
}
