/*
 * Applies a signed update package to an installation directory as a resumable transaction, and can
 * retire files the signed manifest drops. Apply takes a per-root named mutex and checks the
 * envelope and each blob by size and SHA-256. It then cross-checks the envelope against the
 * installed and signed manifests and opens guarded handles on every file it will replace or
 * delete. Next it moves the package to "pending", which NeedsRecovery reports until Apply is
 * called again with that path. Files are staged in a temp file and renamed by handle over their
 * targets, followed by shortcut retargeting, removals, the manifest and the installed envelope,
 * before pending is renamed and cleaned.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace VallaRel {
 internal static class UpdateTransaction {
  /// <summary>
  /// Relative path of the installed manifest; it is handled apart from other envelope files and is
  /// rewritten only after every other file.
  /// </summary>
  const string ManifestName="client-payload-manifest.json";
  /// <summary>
  /// Digest that the signed manifest must pin for resources/escort_client_patch.json, and that the
  /// retired server copy must carry.
  /// </summary>
  const string EscortPublicHash="4c4da56351a9562a9cdcebefa54833eeba897e6858f1f6700e474463c5dcd505";
  const string LegacyReadyHash="b876022c36e114a246e25c5a273a7059a6d1c58013791f5faf7b1e9200776e01";
  /// <summary>
  /// One manifest row: relative path (the dictionary key, compared ignoring case), lowercase hex
  /// SHA-256 and byte size.
  /// </summary>
  sealed class Pin { internal string Path; internal string Hash; internal long Size; }
  [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)] static extern SafeFileHandle CreateFile(string name,uint access,uint share,IntPtr security,uint disposition,uint flags,IntPtr template);
  [DllImport("kernel32.dll",SetLastError=true)] static extern bool SetFileInformationByHandle(SafeFileHandle handle,int type,IntPtr info,uint size);
  [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)] static extern uint GetFinalPathNameByHandle(SafeFileHandle handle,StringBuilder path,uint size,uint flags);
  [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)] static extern bool QueryFullProcessImageName(IntPtr process,uint flags,StringBuilder image,ref uint size);
  /// <summary>
  /// Every contract failure is an InvalidDataException; cleanup paths catch only this type, when
  /// Named finds a temp file already renamed.
  /// </summary>
  static void Fail(string reason){ throw new InvalidDataException(reason); }
  /// <summary>
  /// Only "not found" errors mean absent; access or other IO errors propagate rather than being
  /// read as missing.
  /// </summary>
  static bool Exists(string path){ try{ File.GetAttributes(path); return true; }catch(FileNotFoundException){ return false; }catch(DirectoryNotFoundException){ return false; } }
  /// <summary>
  /// Each existing level is passed through AutoUpdate.Canonical, so a failure there throws instead
  /// of returning false.
  /// </summary>
  internal static bool NeedsRecovery(string root){ root=AutoUpdate.Canonical(root);string updates=Path.Combine(root,".landato-update");if(!Exists(updates))return false;AutoUpdate.Canonical(updates);string pending=Path.Combine(updates,"pending");if(!Exists(pending))return false;AutoUpdate.Canonical(pending);return true; }
  /// <summary>
  /// Each existing segment is checked with AutoUpdate.Ordinary, as a directory for all but the
  /// last; missing segments are skipped, so the result may not exist. For "Game/landato.exe",
  /// root\Game is checked as a directory and root\Game\landato.exe as a file.
  /// </summary>
  static string Location(string root,string relative){ AutoUpdate.ValidateRelative(relative); var parts=relative.Split('/'); string current=root; for(int i=0;i<parts.Length;i++){ current=Path.Combine(current,parts[i]); if(Exists(current)) AutoUpdate.Ordinary(current,i<parts.Length-1); } return current; }
  /// <summary>
  /// Fixed allowlist: named files first, then .ini and .log are refused even under owned prefixes,
  /// and prefixes are case-sensitive. "tools/a.exe" is owned, "tools/a.ini" and "Tools/a.exe" are
  /// not.
  /// </summary>
  static bool Owned(string path){ AutoUpdate.ValidateRelative(path); if(path=="VallaRel.exe"||path=="Landato-Test.exe"||path=="README.md")return true;
   if(path=="certs/server.crt"||path=="server/escort_client_patch.json")return true;
   if(path.EndsWith(".ini",StringComparison.OrdinalIgnoreCase)||path.EndsWith(".log",StringComparison.OrdinalIgnoreCase))return false;
   return path.StartsWith("tools/",StringComparison.Ordinal)||path.StartsWith("runtime/",StringComparison.Ordinal)||path.StartsWith("resources/",StringComparison.Ordinal)||path.StartsWith("extracted/",StringComparison.Ordinal)||path.StartsWith("Game/",StringComparison.Ordinal); }
  /// <summary>
  /// target=true is used for the signed manifest: it also demands entryPoint VallaRel.exe and
  /// forbids Landato-Test.exe, which the installed manifest (target=false) may still list.
  /// </summary>
  static Dictionary<string,Pin> Manifest(byte[] raw,bool target){ var root=AutoUpdate.JsonObject(raw,new string[0]);object value;
   if(!root.TryGetValue("version",out value)||!(value is int)||(int)value!=1||!root.TryGetValue("platform",out value)||(value as string)!="win32-x64")Fail("Manifest contract");
   if(target){ if(!root.TryGetValue("entryPoint",out value)||(value as string)!="VallaRel.exe")Fail("Single entry required"); }
   if(!root.TryGetValue("files",out value)||!(value is object[]))Fail("Manifest files");
   // Allows 1 to 1024 rows, each with exactly three keys, a unique path ignoring case, 0 to 1 GiB
   // and at most 8 GiB in total.
   var items=(object[])value;if(items.Length<1||items.Length>1024)Fail("Manifest count");
   var result=new Dictionary<string,Pin>(StringComparer.OrdinalIgnoreCase);long total=0;
   foreach(object item in items){var row=item as Dictionary<string,object>;object p,s,h;if(row==null||row.Count!=3||!row.TryGetValue("path",out p)||!row.TryGetValue("size",out s)||!row.TryGetValue("sha256",out h)||!(p is string)||!((s is int)||(s is long))||!AutoUpdate.Digest(h as string))Fail("Manifest row");
    string path=(string)row["path"];long size=Convert.ToInt64(row["size"]);string sha=(string)row["sha256"];if(!Owned(path)||result.ContainsKey(path)||size<0||size>1073741824L||(total+=size)>8589934592L)Fail("Owned file contract");result.Add(path,new Pin{Path=path,Size=size,Hash=sha});}
   // Both executables must be listed in any manifest, installed or signed.
   if(!result.ContainsKey("VallaRel.exe")||!result.ContainsKey("Game/landato.exe"))Fail("Incomplete installation");if(target&&result.ContainsKey("Landato-Test.exe"))Fail("Retired entry still present");
   return result; }
  /// <summary>
  /// Without a clientLayoutMigration block no removals are added. When present it must be version 1
  /// with exactly two retire rows.
  /// </summary>
  static List<UpdateRemoval> LayoutRemovals(byte[] signedManifest,Dictionary<string,Pin> target){ var result=new List<UpdateRemoval>();object migrationValue;var manifest=AutoUpdate.JsonObject(signedManifest,new string[0]);if(!manifest.TryGetValue("clientLayoutMigration",out migrationValue))return result;var migration=migrationValue as Dictionary<string,object>;object v,rows;if(migration==null||migration.Count!=2||!migration.TryGetValue("version",out v)||!(v is int)||(int)v!=1||!migration.TryGetValue("retire",out rows)||!(rows is object[])||((object[])rows).Length!=2)Fail("Client layout migration contract");
   // A retirement is accepted only when the target ships resources/escort_client_patch.json with
   // exactly this size and digest.
   Pin replacement;if(!target.TryGetValue("resources/escort_client_patch.json",out replacement)||replacement.Size!=44820||replacement.Hash!=EscortPublicHash)Fail("Client layout replacement pin");
   // Both retire rows must name these paths, each once, and neither may remain in the target
   // manifest.
   var required=new Dictionary<string,string>(StringComparer.Ordinal){{"server/escort_client_patch.json",EscortPublicHash},{"tools/check_landato_ready.js",LegacyReadyHash}};var seen=new HashSet<string>(StringComparer.Ordinal);
   foreach(object value in (object[])migration["retire"]){var row=value as Dictionary<string,object>;object p,hs;if(row==null||row.Count!=2||!row.TryGetValue("path",out p)||!(p is string)||!row.TryGetValue("sha256",out hs)||!(hs is object[])||((object[])hs).Length!=1)Fail("Client layout retirement row");
    // Each row carries one digest, which must equal the pin for its path; it becomes a one-digest
    // UpdateRemoval.
    string path=(string)row["path"];string expected;if(!required.TryGetValue(path,out expected)||!seen.Add(path)||target.ContainsKey(path))Fail("Client layout retirement path");string digest=((object[])row["sha256"])[0] as string;if(!AutoUpdate.Digest(digest)||digest!=expected)Fail("Client layout retirement pin");result.Add(new UpdateRemoval{path=path,sha256=new[]{digest}});} return result; }
  /// <summary>
  /// Validates the signed manifest, then returns true as soon as a retired file exists with its
  /// fixed size and one of its listed digests.
  /// </summary>
  internal static bool HasLayoutRetirements(string root,byte[] signedManifest){ root=AutoUpdate.Canonical(root);foreach(var removal in LayoutRemovals(signedManifest,Manifest(signedManifest,true))){string path=Location(root,removal.path);long size=removal.path=="server/escort_client_patch.json"?44820L:4565L;if(Exists(path)&&new FileInfo(path).Length==size&&Array.IndexOf(removal.sha256,AutoUpdate.HashFile(path))>=0)return true;}return false; }
  /// <summary>
  /// Rewinds before hashing and leaves the stream at its end; lowercase hex without dashes matches
  /// manifest digest strings.
  /// </summary>
  static string Hash(Stream stream){ stream.Position=0;using(var h=SHA256.Create())return BitConverter.ToString(h.ComputeHash(stream)).Replace("-","").ToLowerInvariant(); }
  /// <summary>
  /// Resolves the handle's current path; a return at or above the buffer size means truncation.
  /// After stripping the \\?\ prefix it must equal expected ignoring case, so a file moved since
  /// opening fails.
  /// </summary>
  static void Named(FileStream stream,string expected){ var value=new StringBuilder(32768);uint r=GetFinalPathNameByHandle(stream.SafeFileHandle,value,(uint)value.Capacity,0);if(r==0||r>=value.Capacity)throw new Win32Exception(Marshal.GetLastWin32Error());string actual=value.ToString();if(actual.StartsWith(@"\\?\"))actual=actual.Substring(4);if(!string.Equals(actual,expected,StringComparison.OrdinalIgnoreCase))Fail("File name changed"); }
  /// <summary>
  /// Opens an existing file for reading, plus DELETE for removals, sharing only delete, so other
  /// processes cannot open it to read or write while it is held, yet rename and delete by handle
  /// still work.
  /// </summary>
  static FileStream Guard(string path,bool removal=false){ AutoUpdate.Ordinary(path,false); uint access=removal?(0x80000000|0x00010000):0x80000000;SafeFileHandle handle=CreateFile(path,access,0x00000004,IntPtr.Zero,3,0x00000080,IntPtr.Zero);if(handle.IsInvalid)throw new Win32Exception(Marshal.GetLastWin32Error());try{return new FileStream(handle,FileAccess.Read,65536,false);}catch{handle.Dispose();throw;}}
  /// <summary>
  /// Sets FileDispositionInfo DeleteFile on the handle after confirming its name; the file is
  /// removed when its last handle closes. The handle needs DELETE access, as from Guard(removal) or
  /// Stage.
  /// </summary>
  static void DeleteOwned(FileStream stream,string name){ Named(stream,name);IntPtr disposition=Marshal.AllocHGlobal(4);try{Marshal.WriteInt32(disposition,1);if(!SetFileInformationByHandle(stream.SafeFileHandle,4,disposition,4))throw new Win32Exception(Marshal.GetLastWin32Error());}finally{Marshal.FreeHGlobal(disposition);} }
  /// <summary>
  /// CREATE_NEW on a random apply-&lt;guid&gt;.tmp, unshared, with DELETE access and write-through.
  /// The input is copied from position 0 and flushed to disk; on failure the temp is marked for
  /// deletion and closed, and the caller owns the returned stream.
  /// </summary>
  static FileStream Stage(string directory,Stream input,out string name){ name=Path.Combine(directory,"apply-"+Guid.NewGuid().ToString("N")+".tmp");SafeFileHandle handle=CreateFile(name,0xC0000000|0x00010000,0,IntPtr.Zero,1,0x80000000|0x00000080,IntPtr.Zero);if(handle.IsInvalid)throw new Win32Exception(Marshal.GetLastWin32Error());FileStream stream;try{stream=new FileStream(handle,FileAccess.ReadWrite,65536,false);}catch{handle.Dispose();throw;}
   try{input.Position=0;input.CopyTo(stream);stream.Flush(true);return stream;}catch{try{DeleteOwned(stream,name);}finally{stream.Dispose();}throw;} }
  /// <summary>
  /// Checks the temp handle still has its name and the guarded target its destination; with no
  /// target, the destination must still be absent.
  /// </summary>
  static void Publish(FileStream source,FileStream target,string temporary,string destination){ Named(source,temporary);if(target!=null)Named(target,destination);else if(Exists(destination))Fail("New destination appeared");
   // Builds a zeroed FILE_RENAME_INFO for FileRenameInfoEx: flags 3 (replace, POSIX semantics)
   // over a target, 0 when new so an existing file makes the rename fail. With 64-bit pointers the
   // name length sits at offset 16 and the name at 20; a 30-character path needs 20+60+2=82 bytes.
   byte[] name=Encoding.Unicode.GetBytes(destination);int header=IntPtr.Size==8?20:12;IntPtr info=Marshal.AllocHGlobal(header+name.Length+2);try{for(int i=0;i<header+name.Length+2;i++)Marshal.WriteByte(info,i,0);Marshal.WriteInt32(info,0,target==null?0:3);Marshal.WriteInt32(info,IntPtr.Size==8?16:8,name.Length);Marshal.Copy(name,0,IntPtr.Add(info,header),name.Length);if(!SetFileInformationByHandle(source.SafeFileHandle,22,info,(uint)(header+name.Length+2)))throw new Win32Exception(Marshal.GetLastWin32Error());Named(source,destination);}finally{Marshal.FreeHGlobal(info);} }
  /// <summary>
  /// After a successful Publish, Named throws InvalidDataException because the temp name is gone,
  /// so the published file is kept; after a failed one the temp is deleted.
  /// </summary>
  static void WriteAtomic(string work,byte[] bytes,string destination,FileStream guard){ string temp;using(var buffer=new MemoryStream(bytes))using(FileStream stream=Stage(work,buffer,out temp)){try{Publish(stream,guard,temp,destination);}finally{try{Named(stream,temp);DeleteOwned(stream,temp);}catch(InvalidDataException){}}}}
  /// <summary>
  /// Throws if any process with one of these names runs an image that is one of root's binaries,
  /// compared as full paths ignoring case.
  /// </summary>
  static void EnsureClosed(string root){ var protectedFiles=new HashSet<string>(StringComparer.OrdinalIgnoreCase){Path.Combine(root,"VallaRel.exe"),Path.Combine(root,"Landato-Test.exe"),Path.Combine(root,"Game\\landato.exe"),Path.Combine(root,"runtime\\python\\python.exe"),Path.Combine(root,"runtime\\python\\pythonw.exe"),Path.Combine(root,"runtime\\node\\node.exe")};
   // Exited processes are skipped; an image query failing on a live process becomes "Cannot
   // verify", while InvalidOperationException from Process, such as exiting mid-check, skips it.
   foreach(string name in new[]{"VallaRel","Landato-Test","landato","python","pythonw","node"})foreach(Process process in Process.GetProcessesByName(name))using(process){string image;try{if(process.HasExited)continue;var value=new StringBuilder(32768);uint size=(uint)value.Capacity;if(!QueryFullProcessImageName(process.Handle,0,value,ref size)||size==0||size>=value.Capacity){if(process.HasExited)continue;throw new Win32Exception(Marshal.GetLastWin32Error());}if(process.HasExited)continue;image=Path.GetFullPath(value.ToString());}catch(Win32Exception){throw new InvalidOperationException("Cannot verify client process state");}catch(InvalidOperationException){continue;}if(protectedFiles.Contains(image))throw new InvalidOperationException("Close the installed client before updating");} }
  /// <summary>
  /// Takes the destination's directory below root (path must start with root) and creates missing
  /// levels one at a time, checking each as an ordinary directory.
  /// </summary>
  static void DirectoryFor(string root,string path){ string relative=Path.GetDirectoryName(path).Substring(root.Length).TrimStart(Path.DirectorySeparatorChar);string current=root;
   foreach(string part in relative.Split(new[]{Path.DirectorySeparatorChar},StringSplitOptions.RemoveEmptyEntries)){current=Path.Combine(current,part);if(!Exists(current))Directory.CreateDirectory(current);AutoUpdate.Ordinary(current,true);} }
  internal static void Apply(string root,string package) { Apply(root,package,null); }
  /// <summary>
  /// witness, when given, receives a marker after each durable step.
  /// </summary>
  internal static void Apply(string root,string package,Action<string> witness) {
   root=AutoUpdate.Canonical(root);package=AutoUpdate.Canonical(package);string updates=AutoUpdate.UpdateDirectory(root),pending=Path.Combine(updates,"pending");
   // package must be the pending directory (resume) or a direct child of updates\staged.
   bool resume=string.Equals(package,pending,StringComparison.OrdinalIgnoreCase);if(!resume){string staged=Path.Combine(updates,"staged")+Path.DirectorySeparatorChar;if(!package.StartsWith(staged,StringComparison.OrdinalIgnoreCase)||Path.GetDirectoryName(package)!=staged.TrimEnd(Path.DirectorySeparatorChar))Fail("Package location");}
   // The mutex name hashes the upper-cased root, so spellings differing in case share one lock in
   // the Global namespace.
   string mutex="Global\\LandatoTest.Update."+AutoUpdate.HashBytes(Encoding.UTF8.GetBytes(root.ToUpperInvariant()));using(var guard=new Mutex(false,mutex)){bool acquired=false,completed=false;var files=new Dictionary<string,FileStream>(StringComparer.OrdinalIgnoreCase);var blobs=new HashSet<string>(StringComparer.Ordinal);
    // An abandoned mutex counts as acquired so a crashed run can be resumed; a new package is
    // refused while pending exists.
    try{try{acquired=guard.WaitOne(0);}catch(AbandonedMutexException){acquired=true;}if(!acquired)Fail("Update already active");if(!resume&&NeedsRecovery(root))Fail("Pending update must complete first");EnsureClosed(root);
     byte[] envelopeBytes=AutoUpdate.ReadSmall(AutoUpdate.SafePath(package,"envelope.json",false),AutoUpdate.EnvelopeLimit);UpdateRelease envelope=AutoUpdate.Verify(envelopeBytes);AutoUpdate.CheckSequence(root,envelopeBytes);
     var targetFiles=new Dictionary<string,UpdateFile>(StringComparer.OrdinalIgnoreCase);var removals=new Dictionary<string,UpdateRemoval>(StringComparer.OrdinalIgnoreCase);UpdateFile payload=null;long total=0;
     // Blobs are named by their hash and must match size and digest; the running total is capped
     // at 1 GiB, and a duplicate path makes Add throw.
     foreach(UpdateFile file in envelope.files){if(file.path==ManifestName)payload=file;else if(!Owned(file.path)||file.path=="Landato-Test.exe")Fail("Unsupported update target");if((total+=file.size)>1073741824L)Fail("Package byte bound");string source=AutoUpdate.SafePath(package,"blobs/"+file.sha256,false);if(new FileInfo(source).Length!=file.size||AutoUpdate.HashFile(source)!=file.sha256)Fail("Package blob mismatch");targetFiles.Add(file.path,file);blobs.Add(file.sha256);}
     // Duplicate removal paths also throw in Add.
     if(payload==null||payload.size>AutoUpdate.EnvelopeLimit)Fail("Signed receipt required");foreach(UpdateRemoval removal in envelope.remove)removals.Add(removal.path,removal);
     byte[] signedManifest=AutoUpdate.ReadSmall(AutoUpdate.SafePath(package,"blobs/"+payload.sha256,false),AutoUpdate.EnvelopeLimit);var signed=Manifest(signedManifest,true);
     // Migration removals are merged; one also named by the envelope fails.
     foreach(UpdateRemoval authority in LayoutRemovals(signedManifest,signed)){if(removals.ContainsKey(authority.path))Fail("Duplicate retirement authority");removals.Add(authority.path,authority);}
     // The installed manifest stays guarded for the whole transaction and must be 1 byte to
     // EnvelopeLimit.
     string currentPath=Location(root,ManifestName);files.Add(ManifestName,Guard(currentPath,false));long currentSize=files[ManifestName].Length;if(currentSize<1||currentSize>AutoUpdate.EnvelopeLimit)Fail("Current manifest bound");
     // sameManifest is true when the signed manifest is already installed, as on a resume after it
     // was published.
     byte[] currentBytes=new byte[(int)currentSize];int read=0,chunk;while(read<currentBytes.Length&&(chunk=files[ManifestName].Read(currentBytes,read,currentBytes.Length-read))>0)read+=chunk;if(read!=currentBytes.Length)Fail("Short manifest");var current=Manifest(currentBytes,false);bool sameManifest=AutoUpdate.HashBytes(currentBytes)==payload.sha256;
     // Each installed entry must stay identical, be replaced by an envelope file matching the
     // signed pin, or be retired by a removal listing its current digest.
     foreach(Pin old in current.Values){Pin now;if(signed.TryGetValue(old.Path,out now)){if((old.Size!=now.Size||old.Hash!=now.Hash)&&!targetFiles.ContainsKey(old.Path))Fail("Unsigned manifest delta");}else{UpdateRemoval removal;if(!removals.TryGetValue(old.Path,out removal)||Array.IndexOf(removal.sha256,old.Hash)<0)Fail("Unsigned manifest removal");}UpdateFile envelopeFile;if(targetFiles.TryGetValue(old.Path,out envelopeFile)&&signed.ContainsKey(old.Path)){if(signed[old.Path].Size!=envelopeFile.size||signed[old.Path].Hash!=envelopeFile.sha256)Fail("Receipt delta mismatch");}}
     // Each signed entry must come from the envelope with matching pins or already be installed
     // identically.
     foreach(Pin target in signed.Values){UpdateFile envelopeFile;if(targetFiles.TryGetValue(target.Path,out envelopeFile)){if(target.Size!=envelopeFile.size||target.Hash!=envelopeFile.sha256)Fail("Signed target mismatch");}else{Pin old;if(!current.TryGetValue(target.Path,out old)||target.Size!=old.Size||target.Hash!=old.Hash)Fail("Unsigned new file");}}
     foreach(UpdateFile file in envelope.files)if(file.path!=ManifestName&&!signed.ContainsKey(file.path))Fail("Unowned update blob");
     var unchanged=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
     // A file already holding the new bytes is marked unchanged and skipped later, which is how a
     // resume passes over published files. Otherwise it must still match its old pin, and only
     // while the manifest is unpublished; a missing file the installed manifest lists fails.
     foreach(UpdateFile file in envelope.files){ if(file.path==ManifestName)continue;string destination=Location(root,file.path);if(Exists(destination)){FileStream existing=Guard(destination,false);files.Add(file.path,existing);string digest=Hash(existing);if(existing.Length==file.size&&digest==file.sha256)unchanged.Add(file.path);else if(sameManifest||!current.TryGetValue(file.path,out Pin old)||existing.Length!=old.Size||digest!=old.Hash)Fail("Installed file changed");}else if(current.ContainsKey(file.path))Fail("Owned file missing");}
     // Removal candidates are opened with DELETE access; a file whose digest is not listed is
     // released and left in place.
     foreach(UpdateRemoval removal in removals.Values){string destination=Location(root,removal.path);if(Exists(destination)){FileStream stream=Guard(destination,true);files.Add(removal.path,stream);if(Array.IndexOf(removal.sha256,Hash(stream))<0){stream.Dispose();files.Remove(removal.path);}}}
     foreach(string loaded in new[]{"VallaRel.exe","Game/landato.exe"})if(!files.ContainsKey(loaded))files.Add(loaded,Guard(Location(root,loaded),false));
     // Checked again now that all handles are held.
     EnsureClosed(root);
     // After this move NeedsRecovery is true and only a resume can proceed.
     if(!resume){ Directory.Move(package,pending);package=pending; }
     string work=Path.Combine(pending,"work");if(!Exists(work))Directory.CreateDirectory(work);AutoUpdate.Canonical(work);
     if(witness!=null)witness("pending-ready");
     // The staged copy is rehashed before the rename, so bytes changed after the blob checks are
     // refused.
     foreach(UpdateFile file in envelope.files){ if(file.path==ManifestName||unchanged.Contains(file.path))continue;string destination=Location(root,file.path);DirectoryFor(root,destination);files.TryGetValue(file.path,out FileStream target);using(var source=new FileStream(AutoUpdate.SafePath(package,"blobs/"+file.sha256,false),FileMode.Open,FileAccess.Read,FileShare.Read)){string temporary;using(FileStream staged=Stage(work,source,out temporary)){try{if(staged.Length!=file.size||Hash(staged)!=file.sha256)Fail("Staged bytes changed");Publish(staged,target,temporary,destination);}finally{try{Named(staged,temporary);DeleteOwned(staged,temporary);}catch(InvalidDataException){}}}}
       // The old guard is swapped for a handle on the new file, keeping it held until the end.
       if(target!=null){target.Dispose();files.Remove(file.path);}files.Add(file.path,Guard(destination,false));if(witness!=null)witness("file-published:"+file.path);}
     UpdateShortcuts.Retarget(root);if(witness!=null)witness("metadata-retargeted");
     // Only files kept in step 79 are deleted, each after its path is reconfirmed.
     foreach(UpdateRemoval removal in removals.Values){ if(files.TryGetValue(removal.path,out FileStream stream)){DeleteOwned(stream,Location(root,removal.path));stream.Dispose();files.Remove(removal.path);if(witness!=null)witness("removal-applied:"+removal.path);}}
     // Written last so a crash before this leaves the old manifest, against which a resume
     // re-checks.
     if(!sameManifest)WriteAtomic(work,signedManifest,currentPath,files[ManifestName]);
     if(witness!=null)witness("manifest-published");
     // An existing installed-envelope.json is guarded and replaced; otherwise it is created.
     string envelopePath=Path.Combine(updates,"installed-envelope.json");FileStream installed=null;try{if(Exists(envelopePath))installed=Guard(envelopePath,false);WriteAtomic(work,envelopeBytes,envelopePath,installed);}finally{if(installed!=null)installed.Dispose();}
     if(witness!=null)witness("envelope-published");
     // Only after this does the finally block rename pending to completed-<guid> and run
     // CleanPending, whose IO and access errors are ignored; any earlier exception leaves pending
     // for NeedsRecovery.
     completed=true;
    }finally{ try{foreach(FileStream stream in files.Values)stream.Dispose();if(completed){ string completedPath=Path.Combine(updates,"completed-"+Guid.NewGuid().ToString("N"));Directory.Move(pending,completedPath);try{CleanPending(completedPath,blobs);}catch(IOException){}catch(UnauthorizedAccessException){} } } finally { if(acquired)guard.ReleaseMutex(); }}
   }
  }
  /// <summary>
  /// Deletes the finished package only when it has exactly the expected shape; any surprise returns
  /// and leaves everything in place.
  /// </summary>
  static void CleanPending(string pending,HashSet<string> expectedBlobs){
   AutoUpdate.Canonical(pending);
   var blobFiles=new List<string>(); var directories=new List<string>();
   // Only blobs and work subdirectories and a single envelope.json are allowed at the top level.
   foreach(string directory in Directory.GetDirectories(pending))if(Path.GetFileName(directory)!="blobs" && Path.GetFileName(directory)!="work")return;
   foreach(string file in Directory.GetFiles(pending))if(Path.GetFileName(file)!="envelope.json")return;
   // blobs may hold up to 1024 files named by expected digests and no subdirectories; work must be
   // empty.
   foreach(string name in new[]{"blobs","work"}){ string directory=Path.Combine(pending,name);if(!Exists(directory))continue;AutoUpdate.Canonical(directory);string[] files=Directory.GetFiles(directory);if(files.Length>1024||Directory.GetDirectories(directory).Length!=0)return;if(name=="work"&&files.Length!=0)return;foreach(string file in files){string leaf=Path.GetFileName(file);if(!expectedBlobs.Contains(leaf))return;AutoUpdate.Ordinary(file,false);blobFiles.Add(file);}directories.Add(directory); }
   // Nothing is deleted until every check above has passed; directory deletes are non-recursive.
   foreach(string file in blobFiles)File.Delete(file); foreach(string directory in directories)Directory.Delete(directory,false);
   string envelope=Path.Combine(pending,"envelope.json");AutoUpdate.Ordinary(envelope,false);File.Delete(envelope);Directory.Delete(pending,false);
  }
 }
}
