/*
 * Checks, unpacks and launches a self-update package. TryGetVersion checks a release descriptor
 * and decides whether it is newer than the running assembly. ArchivePath names the download file,
 * Extract checks the file's size and SHA-256 and unpacks it into a new versioned folder, and
 * Launch starts the unpacked executable with this process's id. WaitForPrevious takes such an id
 * as text and waits a bounded time for that process to exit.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;

namespace BelvaRen;

static class DesktopUpdate
{
 const string ExeName="BelvaRen.exe";
 const long MaxArchiveSize=250L*1024*1024;
 const long MaxExtractedSize=600L*1024*1024;
 static readonly Version Current=typeof(DesktopUpdate).Assembly.GetName().Version!;

 internal static string VersionText=>DisplayVersion(Current);
 static string DisplayVersion(Version version)=>version.ToString(version.Revision==0?3:4);

 internal static bool TryGetVersion(DesktopRelease release,out Version version)
 {
  version=new();
  // A release is rejected unless its version has at least three parts, its size is from 1 byte to
  // 250 MiB, and its hash is exactly 64 hex digits.
  if(!Version.TryParse(release.Version,out var parsed)||parsed.Build<0||release.Size is<1 or>MaxArchiveSize||
   release.Sha256?.Length!=64||!release.Sha256.All(Uri.IsHexDigit))return false;
  version=new(parsed.Major,parsed.Minor,parsed.Build,Math.Max(parsed.Revision,0));
  return version>Current;
 }

 /// <summary>
 /// Throws instead of returning a path when the release is invalid or not newer.
 /// </summary>
 internal static string ArchivePath(DesktopRelease release,string folder)
  => TryGetVersion(release,out var version)
   ? Path.Combine(folder,"BelvaRen-"+DisplayVersion(version)+".zip")
   : throw new InvalidDataException("Неверные данные обновления.");

 internal static async Task<string> Extract(DesktopRelease release,string archive,CancellationToken token)
 {
  if(!TryGetVersion(release,out var version))
   throw new InvalidDataException("Неверные данные обновления.");
  using var file=new FileStream(archive,FileMode.Open,FileAccess.Read,FileShare.Read,65536,FileOptions.Asynchronous);
  // The cheap length check runs first. The digest comparison takes constant time.
  if(file.Length!=release.Size||!CryptographicOperations.FixedTimeEquals(await SHA256.HashDataAsync(file,token).ConfigureAwait(false),Convert.FromHexString(release.Sha256)))
   throw new InvalidDataException("Архив не прошёл проверку SHA-256.");
  // Hashing read the stream to its end, so it is moved back to the start before unzipping.
  file.Position=0;
  return await Task.Run(()=>ExtractPackage(file,version,Path.GetDirectoryName(archive)!,token),token).ConfigureAwait(false);
 }

 static string ExtractPackage(Stream stream,Version version,string folder,CancellationToken token)
 {
  var unique=Guid.NewGuid().ToString("N");
  var temporary=Path.GetFullPath(Path.Combine(folder,".extract-"+unique));
  // This name shares the GUID with the temporary folder. Its first 8 hex digits keep repeated
  // extractions of one version from colliding.
  var accepted=Path.Combine(folder,"BelvaRen-"+DisplayVersion(version)+"-"+unique[..8]);
  // leaveOpen is true because the stream belongs to Extract, which disposes it.
  using var zip=new ZipArchive(stream,ZipArchiveMode.Read,true);
  try
  {
   if(zip.Entries.Count is<1 or>4000)throw new InvalidDataException("Неверный состав архива.");
   // From here on, any exception or cancellation makes the finally block delete the partly filled
   // temporary folder.
   Directory.CreateDirectory(temporary);
   // left is a budget across all entries, taken from their declared lengths.
   long left=MaxExtractedSize;byte[] buffer=new byte[64*1024];
   foreach(var entry in zip.Entries)
   {
    token.ThrowIfCancellationRequested();
    var name=entry.FullName.Replace('\\','/');
    bool isDirectory=name.EndsWith('/');
    var parts=name.TrimEnd('/').Split('/');
    // A ".." segment ends in a dot, and a leading slash or a double slash produces an empty
    // segment, so either one stops the extraction.
    if(parts.Any(part=>part.Length==0||part.EndsWith('.')||part.EndsWith(' ')||
     part.IndexOfAny(Path.GetInvalidFileNameChars())>=0))throw new InvalidDataException("Неверный путь в архиве.");
    var target=Path.Combine(temporary,Path.Combine(parts));
    if(isDirectory)
    {
     Directory.CreateDirectory(target);
     continue;
    }
    if(entry.Length>left)throw new InvalidDataException("Архив слишком большой после распаковки.");
    left-=entry.Length;
    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
    using var input=entry.Open();
    // CreateNew makes a duplicate entry path fail instead of overwriting the first file.
    using var output=new FileStream(target,FileMode.CreateNew,FileAccess.Write,FileShare.None);
    long read=0;int count;
    while((count=input.Read(buffer))!=0)
    {
     token.ThrowIfCancellationRequested();
     // The bytes actually read may never exceed the declared length, so the size budget also
     // limits the real output.
     if((read+=count)>entry.Length)throw new InvalidDataException("Неверный размер файла в архиве.");
     output.Write(buffer,0,count);
    }
    if(read!=entry.Length)throw new InvalidDataException("Неверный размер файла в архиве.");
   }
   // The build counts only if the host files are present and BelvaRen.dll carries exactly the
   // release version.
   if(!File.Exists(Path.Combine(temporary,ExeName))||
    !File.Exists(Path.Combine(temporary,"BelvaRen.runtimeconfig.json"))||
    !File.Exists(Path.Combine(temporary,"hostfxr.dll"))||
    AssemblyName.GetAssemblyName(Path.Combine(temporary,"BelvaRen.dll")).Version!=version)
     throw new InvalidDataException("Сборка в архиве не соответствует версии обновления.");
   token.ThrowIfCancellationRequested();
   // The move happens only after every check passes. It also removes the temporary folder, so the
   // finally block then has nothing to delete.
   Directory.Move(temporary,accepted);
   return Path.Combine(accepted,ExeName);
  }
  finally{if(Directory.Exists(temporary))Directory.Delete(temporary,true);}
 }

 internal static void Launch(string exe,Uri origin,string profile)
 {
  var start=new ProcessStartInfo(exe)
  {
   WorkingDirectory=Path.GetDirectoryName(exe)!,UseShellExecute=false
  };
  // ArgumentList passes each value as one argument, so no manual quoting is needed.
  foreach(var argument in new[]{"--server",origin.AbsoluteUri,"--state-dir",Path.GetFullPath(profile),
   "--wait-for-pid",Environment.ProcessId.ToString(CultureInfo.InvariantCulture)})start.ArgumentList.Add(argument);
  // The process handle is disposed at once. If Start returns null, an IOException is thrown
  // instead.
  using var _=Process.Start(start)??throw new IOException("Не удалось запустить обновление.");
 }

 internal static bool WaitForPrevious(string pid)
 {
  // NumberStyles.None rejects signs and whitespace. An unusable id, or this process's own id,
  // counts as nothing to wait for.
  if(!int.TryParse(pid,NumberStyles.None,CultureInfo.InvariantCulture,out int value)||value<=0||value==Environment.ProcessId)return true;
  try
  {
   using var process=Process.GetProcessById(value);
   // Returns false if the process is still running after 15 seconds.
   return process.WaitForExit(15000);
  }
  catch(Exception error) when(error is ArgumentException or InvalidOperationException)
  {return true;}
  catch(System.ComponentModel.Win32Exception)
  {return false;}
 }
}
