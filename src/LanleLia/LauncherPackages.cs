/*
 * Downloads, verifies, installs, launches and removes signed application packages under a per-user
 * folder, driven by JSON messages sent to Execute. A catalog request fetches a manifest and checks
 * each entry's RSA signature before filling the releases dictionary. An install request reads that
 * dictionary, streams the zip into a staging folder, checks its size and SHA-256, extracts it with
 * path checks and hands it to Activate, which moves it under versions and rewrites current.json.
 * Installed reads current.json back and feeds open, uninstall and Snapshot. The transfer token
 * source is non-null only while an install runs: it blocks a second install or an uninstall, and a
 * cancel request cancels it.
 */
using Microsoft.CSharp.RuntimeBinder;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LanleLia;
internal sealed class LauncherPackages : IDisposable
{
 internal const string ManifestUrl = "https://updates.example/BuildYourBusiness/assets/launcher/releases.json";
 /// <summary>
 /// root is a full path, and Child and RemoveManaged use it as a prefix.
 /// </summary>
 readonly string root; readonly HttpClient http; readonly string testPublicKey;
 /// <summary>
 /// Replaced as a whole only after every manifest entry has verified, so a failed catalog leaves
 /// the previous releases in place.
 /// </summary>
 readonly Dictionary<string,LauncherRelease> releases=new(StringComparer.Ordinal);
 readonly Action<object> notify; readonly Func<string?> activeOrigin; readonly bool isTestTransport; CancellationTokenSource? transfer;
 internal LauncherPackages(Action<object> progress,string? testRoot=null,HttpMessageHandler? testTransport=null,string? testKey=null,Func<string?>? originProvider=null)
 {
  // A test transport or test key needs an explicit root, so test runs never write into the
  // per-user application folder.
  if(testTransport!=null || testKey!=null){if(testRoot==null)throw new InvalidOperationException("test_root_required");}
  root=Path.GetFullPath(testRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"SeldaVan","Launcher","apps"));
  // With redirects off, a 3xx answer is returned as is and counts as a failure, not something to
  // follow.
  notify=progress;activeOrigin=originProvider;isTestTransport=testTransport!=null;HttpMessageHandler h=testTransport??new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false};
  // The 20-minute limit is sized for package downloads; catalog requests add their own 20-second
  // token.
  http=new(h){Timeout=TimeSpan.FromMinutes(20)};testPublicKey=testKey;
  Directory.CreateDirectory(root);
 }
 /// <summary>
 /// Needs a lowercase letter followed by 1 to 48 of [a-z0-9_-], so 2 to 49 characters: "ab" passes,
 /// "a" and "Ab" fail; \z also rejects a trailing newline.
 /// </summary>
 internal static bool ValidId(string value)=>Regex.IsMatch(value,"\\A[a-z][a-z0-9_-]{1,48}\\z");
 /// <summary>
 /// The signature covers exactly these newline-joined fields in this order, with bytes in invariant
 /// culture; reordering or adding a field breaks every existing signature. The signature field
 /// itself is not included.
 /// </summary>
 internal static string Canonical(LauncherRelease p)=>string.Join("\n","SELDAVAN_LAUNCHER_PACKAGE_V1",p.id,"windows-x64",p.version,p.url,p.sha256,p.bytes.ToString(CultureInfo.InvariantCulture),p.entryPoint,p.notes);
 /// <summary>
 /// Any exception, such as bad base64 in the key or signature or a null field, ends in false.
 /// </summary>
 internal static bool Verify(LauncherRelease p,string publicKey){try{
  // bytes must lie between 1 and 2147483648 (2 GiB, inclusive), and the version must be three
  // dot-separated digit groups such as 1.7.0.
  if(!ValidId(p.id)||!Regex.IsMatch(p.version,"\\A\\d+\\.\\d+\\.\\d+\\z")||!Regex.IsMatch(p.sha256,"\\A[a-f0-9]{64}\\z")||p.bytes<1||p.bytes>2147483648L||!SafeRelative(p.entryPoint)||!p.entryPoint.EndsWith(".exe",StringComparison.OrdinalIgnoreCase))return false;
  if(!NavigationPolicy.Trusted(p.url)&&!NavigationPolicy.TrustedLocal(p.url))return false;
  // The path must sit under /BuildYourBusiness/downloads/ and end in .zip, with no query,
  // fragment, percent escape or backslash.
  if(!Uri.TryCreate(p.url,UriKind.Absolute,out var url)||!url.AbsolutePath.StartsWith("/BuildYourBusiness/downloads/",StringComparison.Ordinal)||!url.AbsolutePath.EndsWith(".zip",StringComparison.OrdinalIgnoreCase)||url.Query.Length!=0||url.Fragment.Length!=0||p.url.Contains('%')||p.url.Contains('\\'))return false;
  // The key is base64 SubjectPublicKeyInfo with surrounding whitespace trimmed, and verification
  // is PKCS#1 v1.5 over SHA-256 of the UTF-8 canonical text.
  using var rsa=RSA.Create();rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey.Trim()),out _);
  return rsa.VerifyData(Encoding.UTF8.GetBytes(Canonical(p)),Convert.FromBase64String(p.signature),HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1);
 }catch{return false;}}
 /// <summary>
 /// Accepts only relative, forward-slash paths whose segments are non-empty, not "." or "..", free
 /// of invalid file-name characters, not reserved device names with or without an extension, and
 /// not ending in a dot or space. "bin/app.exe" passes; "bin/../x.exe", "a//b", "con.txt" and
 /// "C:/x" fail.
 /// </summary>
 internal static bool SafeRelative(string path)=>!string.IsNullOrWhiteSpace(path)&&!Path.IsPathRooted(path)&&!path.Contains(':')&&!path.Contains('\\')&&path.Split('/').All(s=>s.Length>0&&s!="."&&s!=".."&&s.IndexOfAny(Path.GetInvalidFileNameChars())<0&&!Regex.IsMatch(s,"\\A(?:CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\\.|$)",RegexOptions.IgnoreCase)&&!s.EndsWith('.')&&!s.EndsWith(' '));
 /// <summary>
 /// The separator appended to root stops a sibling such as root + "x" from passing the prefix test.
 /// </summary>
 string Child(string id){if(!ValidId(id))throw new InvalidOperationException("invalid_application");var p=Path.GetFullPath(Path.Combine(root,id));if(!p.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("invalid_directory");return p;}
 /// <summary>
 /// Walks from the directory up to the drive root and throws on any existing level that is a
 /// reparse point; levels that don't exist yet are skipped.
 /// </summary>
 static void NoLinks(string directory){for(var d=new DirectoryInfo(directory);d!=null;d=d.Parent)if(d.Exists&&d.Attributes.HasFlag(FileAttributes.ReparsePoint))throw new InvalidOperationException("linked_directory_blocked");}
 /// <summary>
 /// Any problem yields null. The record counts only if its id matches the folder, its version and
 /// entry point are well formed, its directory is exactly root\id\versions\version (ignoring case),
 /// and the entry executable exists.
 /// </summary>
 internal LauncherInstall? Installed(string id){try{var folder=Child(id);NoLinks(folder);var file=Path.Combine(folder,"current.json");if(!File.Exists(file))return null;var i=JsonSerializer.Deserialize<LauncherInstall>(File.ReadAllText(file));if(i==null||i.id!=id||!SafeRelative(i.entryPoint)||!Regex.IsMatch(i.version,"\\A\\d+\\.\\d+\\.\\d+\\z"))return null;var version=Path.Combine(folder,"versions",i.version);if(!String.Equals(i.directory,version,StringComparison.OrdinalIgnoreCase)||!File.Exists(Path.Combine(version,i.entryPoint.Replace('/',Path.DirectorySeparatorChar))))return null;return i;}catch{return null;}}
 /// <summary>
 /// update is true only when the catalog version is strictly higher; Version compares numerically,
 /// so 1.10.0 beats 1.9.0. The installed list comes from scanning folders, so it includes apps
 /// absent from the catalog.
 /// </summary>
 internal object Snapshot()=>new{packages=releases.Values.Select(p=>new{id=p.id,version=p.version,bytes=p.bytes,notes=p.notes,installed=Installed(p.id)?.version,update=Installed(p.id)is{version:var v}&&Version.Parse(p.version)>Version.Parse(v)}),installed=Directory.EnumerateDirectories(root).Select(Path.GetFileName).Where(id=>id!=null&&ValidId(id)).Select(id=>Installed(id)).Where(p=>p!=null).Select(p=>new{id=p!.id,version=p.version})};
 /// <summary>
 /// Reads in 16 KiB chunks and throws once the total would pass 1 MiB, which still bounds memory
 /// when Content-Length is absent.
 /// </summary>
 static async Task<byte[]> BoundedManifest(HttpContent content,CancellationToken token){using var input=await content.ReadAsStreamAsync(token);using var output=new MemoryStream();var buffer=new byte[16*1024];int count;while((count=await input.ReadAsync(buffer,token))>0){if(output.Length+count>1024*1024)throw new InvalidOperationException("manifest_too_large");output.Write(buffer,0,count);}return output.ToArray();}
 /// <summary>
 /// When a distinct fallback is given, a non-success status or any non-cancellation exception on
 /// the primary triggers one fallback request. Errors from the fallback propagate.
 /// </summary>
 async Task<HttpResponseMessage> GetWithLocalFallbackAsync(string primaryUrl,string? fallbackUrl,CancellationToken token)
 {
  if(fallbackUrl==null||string.Equals(primaryUrl,fallbackUrl,StringComparison.OrdinalIgnoreCase))return await http.GetAsync(primaryUrl,HttpCompletionOption.ResponseHeadersRead,token);
  try{var response=await http.GetAsync(primaryUrl,HttpCompletionOption.ResponseHeadersRead,token);if(response.IsSuccessStatusCode)return response;response.Dispose();}
  catch(Exception exception)when(exception is not OperationCanceledException){}
  return await http.GetAsync(fallbackUrl,HttpCompletionOption.ResponseHeadersRead,token);
 }
 internal async Task<object> Execute(JsonElement message)
 {
   // A missing app becomes an empty string, which fails ValidId in every app-specific branch.
   var type=message.GetProperty("type").GetString();var app=message.TryGetProperty("app",out var appProperty)?appProperty.GetString()??string.Empty:string.Empty;
    if(type=="launcher-catalog")
    {
     try
     {
      using var cancel=new CancellationTokenSource(TimeSpan.FromSeconds(20));
      // Outside tests, an active origin that passes NavigationPolicy.TrustedLocal serves the
      // manifest from the same path, and ManifestUrl becomes the fallback.
      var origin=isTestTransport?null:activeOrigin?.Invoke();var url=!string.IsNullOrEmpty(origin)&&NavigationPolicy.TrustedLocal(origin)?origin.TrimEnd('/')+"/BuildYourBusiness/assets/launcher/releases.json":ManifestUrl;
      using var response=await GetWithLocalFallbackAsync(url,isTestTransport?null:ManifestUrl,cancel.Token);
      response.EnsureSuccessStatusCode();
      // The header check fails early; BoundedManifest enforces the same limit when the header is
      // missing.
      if(response.Content.Headers.ContentLength is > 1024*1024)throw new InvalidOperationException("manifest_too_large");
      var bytes=await BoundedManifest(response.Content,cancel.Token);
      if(bytes.Length>1024*1024)throw new InvalidOperationException("manifest_too_large");
      using var doc=JsonDocument.Parse(bytes);var latest=new Dictionary<string,LauncherRelease>(StringComparer.Ordinal);
      if(doc.RootElement.GetProperty("schemaVersion").GetInt32()!=1)throw new InvalidOperationException("manifest_version");
      // Outside tests, the public key is read from update-publisher.spki beside the executable.
      var publicKey=testPublicKey??await File.ReadAllTextAsync(Path.Combine(AppContext.BaseDirectory,"update-publisher.spki"));
      // One unverifiable entry or a duplicate id rejects the whole manifest; the catch then
      // reports release_feed_unavailable with the old snapshot.
      foreach(var item in doc.RootElement.GetProperty("packages").EnumerateArray()){var p=item.Deserialize<LauncherRelease>();if(p==null||!Verify(p,publicKey)||!latest.TryAdd(p.id,p))throw new InvalidOperationException("package_signature_invalid");}
      releases.Clear();foreach(var pair in latest)releases.Add(pair.Key,pair.Value);
      return new{ok=true,snapshot=Snapshot()};
     }
     catch{return new{ok=false,error="release_feed_unavailable",snapshot=Snapshot()};}
    }
    else if(type=="launcher-cancel")
    {
     // Only signals the token; the install's finally block disposes transfer and clears it.
     transfer?.Cancel();
		     return new{ok=true};
    }
    else
    {
     if(!ValidId(app))throw new InvalidOperationException("invalid_application");
     if(type=="launcher-open")
     {
      var installed=Installed(app)??throw new InvalidOperationException("application_not_installed");
      var executable=Path.Combine(installed.directory,installed.entryPoint.Replace('/',Path.DirectorySeparatorChar));NoLinks(installed.directory);
      var startInfo=new System.Diagnostics.ProcessStartInfo(executable)
      {
       WorkingDirectory=installed.directory,
       // Never delegate application code to the Windows shell path.  The
       // launcher owns an already verified executable regardless of registry
       // shell-verb state or a malicious package manifest path.
       UseShellExecute=false
      };
      string? authorizationPath=null;
      // An authorization object is accepted for one app id only, at version 1.7.0 or later. The
      // file path is passed as two separate arguments, which bypasses shell parsing.
      if(message.TryGetProperty("authorization",out var authorization)&&authorization.ValueKind==JsonValueKind.Object)
      {
       if(app!="mustamsakati"||Version.Parse(installed.version)<new Version(1,7,0))throw new InvalidOperationException("update_required_for_account_link");
       EnsureNotRunning(Child(app));
       authorizationPath=NativeLaunchAuthorization.Write(authorization);
       startInfo.ArgumentList.Add("--launcher-authorization");startInfo.ArgumentList.Add(authorizationPath);
      }
      // Only the handle is disposed, and the started process keeps running. If the start fails,
      // the authorization file is removed before rethrowing.
      try{using var process=System.Diagnostics.Process.Start(startInfo)??throw new InvalidOperationException("application_launch_failed");return new{ok=true,pid=process.Id};}
      catch{if(authorizationPath!=null)NativeLaunchAuthorization.Remove(authorizationPath);throw;}
     }
		     if(type=="launcher-uninstall"){
		      // Refused while an install is running, since that install may be writing into the
		      // same folder.
		      if(transfer!=null)throw new InvalidOperationException("download_busy");
		      // Deletes the whole app folder, every version and current.json included, after
		      // confirming no process runs from it; the shortcut is removed afterwards.
		      var target=Child(app);if(Installed(app)==null)throw new InvalidOperationException("application_not_installed");EnsureNotRunning(target);RemoveManaged(target);
		      var shortcut=Shortcut(app);if(File.Exists(shortcut))File.Delete(shortcut);return new{ok=true,snapshot=Snapshot()};
		     }
		     if(type=="launcher-install")
     {
      if(!releases.TryGetValue(app,out var release))throw new InvalidOperationException("release_unavailable");
      if(transfer!=null)throw new InvalidOperationException("download_busy");
      // Only a strictly newer version installs; reinstalling 1.2.0 over 1.2.0 throws.
      var installed=Installed(app);if(installed!=null&&Version.Parse(release.version)<=Version.Parse(installed.version))throw new InvalidOperationException("version_already_installed");
      EnsureNotRunning(Child(app));
      // The staging folder sits inside root, so RemoveManaged accepts it in finally and
      // Directory.Move in Activate stays on one volume.
      transfer=new CancellationTokenSource();var token=transfer.Token;var temp=Path.Combine(root,".staging-"+Guid.NewGuid().ToString("N"));
      try{NoLinks(root);Directory.CreateDirectory(temp);var zip=Path.Combine(temp,"package.zip");
      // With a local origin, only the host changes and the signed URL's path is kept; release.url
      // is the fallback. The hash check applies to whichever bytes arrive.
      var origin=isTestTransport?null:activeOrigin?.Invoke();var downloadUrl=!string.IsNullOrEmpty(origin)&&NavigationPolicy.TrustedLocal(origin)&&Uri.TryCreate(release.url,UriKind.Absolute,out var cdnUri)?origin.TrimEnd('/')+cdnUri.AbsolutePath:release.url;
       // A declared Content-Length that differs from the signed byte count fails before any data
       // is read.
       using(var response=await GetWithLocalFallbackAsync(downloadUrl,isTestTransport?null:release.url,token))
       {response.EnsureSuccessStatusCode();if(response.Content.Headers.ContentLength is {} length&&length!=release.bytes)throw new InvalidOperationException("package_size_mismatch");
       await using var input=await response.Content.ReadAsStreamAsync(token);
       await using var output=File.Create(zip);
       var buffer=new byte[128*1024];long received=0;var started=System.Diagnostics.Stopwatch.StartNew();var reported=System.Diagnostics.Stopwatch.StartNew();ReportDownload(app,0,release.bytes,0);
       while(true)
       {
        var count=await input.ReadAsync(buffer,token);
        if(count<=0)break;
        // Stops as soon as the stream passes the signed size instead of writing the excess.
        received+=count;if(received>release.bytes)throw new InvalidOperationException("package_size_mismatch");
        await output.WriteAsync(buffer.AsMemory(0,count),token);
        // Progress goes out at most about every 150 ms.
        if(reported.ElapsedMilliseconds>150){ReportDownload(app,received,release.bytes,started.ElapsedMilliseconds);reported.Restart();}
       }
       // A stream that ends short is rejected too.
       if(received!=release.bytes)throw new InvalidOperationException("package_size_mismatch");
       ReportDownload(app,received,release.bytes,started.ElapsedMilliseconds);
      }
      notify(new{type="launcher-progress",app,phase="verify"});
      {using var file=File.OpenRead(zip);var digest=Convert.ToHexString(await SHA256.HashDataAsync(file,token)).ToLowerInvariant();if(!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(digest),Encoding.ASCII.GetBytes(release.sha256)))throw new InvalidOperationException("package_hash_mismatch");}
      notify(new{type="launcher-progress",app,phase="install"});
      // The cancellation check after extraction is the last point where cancel stops an install
      // before Activate changes anything.
      var unpacked=Path.Combine(temp,"unpacked");ExtractSafe(zip,unpacked,token);token.ThrowIfCancellationRequested();Activate(release,unpacked);
      return new{ok=true,snapshot=Snapshot()};
     }
      finally{transfer.Dispose();transfer=null;RemoveManaged(temp);}
     }
    }
  throw new InvalidOperationException("unsupported_launcher_action");
 }
 /// <summary>
 /// percent is clamped to 0–100 (50 of 200 bytes gives 25). bytesPerSecond is received*1000/ms, so
 /// 1048576 bytes in 500 ms gives 2097152; zero elapsed time gives 0.
 /// </summary>
 void ReportDownload(string id,long received,long total,long milliseconds)=>notify(new{type="launcher-progress",app=id,phase="download",received,total,remaining=Math.Max(0L,total-received),percent=total>0?Math.Clamp(received*100d/total,0d,100d):0d,bytesPerSecond=milliseconds>0?received*1000d/milliseconds:0d});
 /// <summary>
 /// Limits are 30000 entries, 2 GiB per entry and 4 GiB in total, all by declared uncompressed
 /// length. Duplicate names (ignoring case) are rejected, as are entries whose Unix mode bits in
 /// the upper 16 bits of ExternalAttributes mark a symbolic link (0xA000). Names ending in '/'
 /// become directories, and files are never overwritten.
 /// </summary>
 internal static void ExtractSafe(string zipPath,string target,CancellationToken token=default){Directory.CreateDirectory(target);NoLinks(target);using var archive=ZipFile.OpenRead(zipPath);if(archive.Entries.Count>30_000)throw new InvalidOperationException("package_too_many_files");long total=0;var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var entry in archive.Entries){token.ThrowIfCancellationRequested();var name=entry.FullName.TrimEnd('/');if(!SafeRelative(name)||!names.Add(name)||((entry.ExternalAttributes>>16)&0xF000)==0xA000)throw new InvalidOperationException("unsafe_package_path");total+=entry.Length;if(total>4L*1024*1024*1024||entry.Length>2L*1024*1024*1024)throw new InvalidOperationException("package_too_large");var full=Path.GetFullPath(Path.Combine(target,name.Replace('/',Path.DirectorySeparatorChar)));if(!full.StartsWith(Path.GetFullPath(target)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("unsafe_package_path");if(entry.FullName.EndsWith('/'))Directory.CreateDirectory(full);else{Directory.CreateDirectory(Path.GetDirectoryName(full)!);entry.ExtractToFile(full,false);}}}
 internal void Activate(LauncherRelease release,string unpacked)
 {
  var appRoot=Child(release.id);NoLinks(appRoot);EnsureNotRunning(appRoot);
  if(!File.Exists(Path.Combine(unpacked,release.entryPoint.Replace('/',Path.DirectorySeparatorChar))))throw new InvalidOperationException("package_entrypoint_missing");
  // An existing version folder is refused rather than merged into.
  var version=Path.Combine(appRoot,"versions",release.version);Directory.CreateDirectory(Path.GetDirectoryName(version)!);
  if(Directory.Exists(version))throw new InvalidOperationException("version_directory_exists");
  Directory.Move(unpacked,version);
  // The old current.json text is kept so a failure below can restore it.
  var currentTemp=Path.Combine(appRoot,"current.next.json");var current=Path.Combine(appRoot,"current.json");var previous=File.Exists(current)?File.ReadAllText(current):null;var replaced=false;
  try
  {
   // Writing to current.next.json and then moving it over current.json means current.json is never
   // left half-written.
   File.WriteAllText(currentTemp,JsonSerializer.Serialize(new LauncherInstall(release.id,release.version,release.entryPoint,version)));
   File.Move(currentTemp,current,true);replaced=true;
   var shortcut=Shortcut(release.id);
   // The Start menu shortcut is made through the WScript.Shell COM object, and tests skip it. Any
   // failure here rolls back current.json (deleting it if there was none) and removes the new
   // version folder.
   if(!isTestTransport)
   {
    dynamic shell=Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
    dynamic link=shell.CreateShortcut(shortcut);link.TargetPath=Path.Combine(version,release.entryPoint);link.WorkingDirectory=version;link.Description=release.id switch{"mustamsakati"=>"Mustamsakati · Mr. ID Studio",_=>"Mr. Tech "+release.id};link.Save();
    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(link);System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
   }
  }
  catch{if(replaced){if(previous==null)File.Delete(current);else{File.WriteAllText(currentTemp,previous);File.Move(currentTemp,current,true);}}RemoveManaged(version);throw;}
 }
 /// <summary>
 /// The shortcut lives in the user's Start menu Programs folder; one app id gets its own file name.
 /// </summary>
 static string Shortcut(string id)=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),id=="mustamsakati"?"Mr. ID Studio - Mustamsakati.lnk":"Mr. Tech "+id+".lnk");
 /// <summary>
 /// Throws if any process's main module lies under the folder. Processes whose module can't be read
 /// are skipped (access denied, already exited, unsupported), and the filter lets only this
 /// method's own exception escape.
 /// </summary>
 static void EnsureNotRunning(string folder){foreach(var process in System.Diagnostics.Process.GetProcesses()){using(process){try{var path=process.MainModule?.FileName;if(path!=null&&path.StartsWith(folder+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("close_application_before_update");}catch(System.ComponentModel.Win32Exception){continue;}catch(InvalidOperationException exception)when(exception.Message!="close_application_before_update"){continue;}catch(NotSupportedException){continue;}}}}
 /// <summary>
 /// Only strict descendants of root can be deleted, so root itself is refused. A missing folder is
 /// a no-op, and any reparse point inside aborts before anything is deleted.
 /// </summary>
 void RemoveManaged(string folder){var full=Path.GetFullPath(folder);if(!full.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("invalid_directory");if(!Directory.Exists(full))return;NoLinks(full);foreach(var entry in Directory.EnumerateFileSystemEntries(full,"*",SearchOption.AllDirectories))if((File.GetAttributes(entry)&FileAttributes.ReparsePoint)!=0)throw new InvalidOperationException("linked_directory_blocked");Directory.Delete(full,true);}
 /// <summary>
 /// Cancels any running download before disposing the shared HttpClient.
 /// </summary>
 public void Dispose(){transfer?.Cancel();http.Dispose();}
}
