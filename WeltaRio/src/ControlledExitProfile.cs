/*
 * Reads a JSON settings profile from a fixed directory layout and, after a verified intentional
 * exit of a client process, rewrites it with the quit-normally flag set to true. ReadSnapshot
 * reads the bytes, the file identity and the write and creation times through one handle. Same
 * compares two snapshots, so MarkClean refuses to write if the file changed between capture and
 * replace. CaptureOrigin treats a present false flag as an unclean origin. MarkClean checks the
 * termination proof, confirms that only the flag changes, writes an ACL-protected temporary file
 * beside the profile and swaps it in with File.Replace.
 */
using Microsoft.Win32.SafeHandles;
using System.Diagnostics;
using System.IO; using System.Security.AccessControl; using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WeltaRio;
internal static class ControlledExitProfile{
 /// <summary>
 /// Joins the two 32-bit halves; for example, High=1 and Low=5 gives 4294967301.
 /// </summary>
 [StructLayout(LayoutKind.Sequential)]private struct FileTime{public uint Low,High;public readonly long Value=>((long)High<<32)|Low;}
 /// <summary>
 /// Identity is the volume serial plus the 64-bit file index in hex, so a different file swapped in
 /// at the same path yields a different identity.
 /// </summary>
 [StructLayout(LayoutKind.Sequential)]private struct FileInformation{public uint Attributes;public FileTime Creation,Access,Write;public uint VolumeSerial,SizeHigh,SizeLow,Links,IndexHigh,IndexLow;public readonly string Identity=>$"{VolumeSerial:x8}:{IndexHigh:x8}{IndexLow:x8}";}
 [DllImport("kernel32.dll",SetLastError=true)]private static extern bool GetFileInformationByHandle(SafeFileHandle handle,out FileInformation info);
 /// <summary>
 /// The temporary file must sit in the target's directory, compared as full paths
 /// case-insensitively. That directory's chain must hold no reparse points, nor may an existing
 /// target; any violation throws InvalidDataException.
 /// </summary>
 public static void WriteTemporary(string temporary,string target,byte[] bytes){string parent=Path.GetFullPath(Path.GetDirectoryName(target)??throw new InvalidDataException());if(!string.Equals(Path.GetFullPath(Path.GetDirectoryName(temporary)??""),parent,StringComparison.OrdinalIgnoreCase)||!Plain(parent)||File.Exists(target)&&!Plain(target))throw new InvalidDataException("Invalid private voice path");
  // An existing target's access rules are reused; otherwise a protected ACL without inheritance
  // grants full control to the current user, LocalSystem and Administrators, with the current user
  // as owner.
  FileSecurity security;if(File.Exists(target))security=new FileInfo(target).GetAccessControl(AccessControlSections.Access);else{security=new FileSecurity();security.SetAccessRuleProtection(true,false);var owner=WindowsIdentity.GetCurrent().User??throw new IOException("Private voice owner unavailable");security.SetOwner(owner);foreach(var sid in new[]{owner,new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null),new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null)})security.AddAccessRule(new FileSystemAccessRule(sid,FileSystemRights.FullControl,AccessControlType.Allow));}
  // The ACL is applied when the file is created, so the file never exists without it.
  using var stream=new FileInfo(temporary).Create(FileMode.CreateNew,FileSystemRights.FullControl,FileShare.None,4096,FileOptions.None,security);
  // Flush(true) pushes the bytes to disk before the file is swapped in.
  stream.Write(bytes);stream.Flush(true);}
 /// <summary>
 /// Walks from the full path up to the root and returns false at the first reparse point. A missing
 /// component makes File.GetAttributes throw rather than return false.
 /// </summary>
 private static bool Plain(string path){for(string? value=Path.GetFullPath(path);value is not null;){if((File.GetAttributes(value)&FileAttributes.ReparsePoint)!=0)return false;var parent=Path.GetDirectoryName(value.TrimEnd(Path.DirectorySeparatorChar));if(parent==value)break;value=parent;}return true;}
 /// <summary>
 /// The root must be a JSON object whose settings_version is exactly 1; a non-numeric version
 /// throws from GetValue.
 /// </summary>
 private static JsonObject Parse(byte[] bytes,bool allowMissingFlag=false){var parsed=JsonNode.Parse(bytes)as JsonObject??throw new InvalidDataException();if(parsed["settings_version"]?.GetValue<int>()!=1)throw new InvalidDataException();
   // The result of GetValue<bool> is discarded; the call only makes a non-boolean flag throw.
   if(!parsed.ContainsKey("mumble_has_quit_normally")){if(!allowMissingFlag)throw new InvalidDataException();}else{if(parsed["mumble_has_quit_normally"]is not JsonValue)throw new InvalidDataException();parsed["mumble_has_quit_normally"]!.GetValue<bool>();}
   return parsed;}
 /// <summary>
 /// Capture requires the flag to be present.
 /// </summary>
 public static Snapshot? Capture(string directory)=>ReadSnapshot(directory,false);
 /// <summary>
 /// An absent or true flag counts as a clean origin; only a present false flag returns null.
 /// </summary>
 public static Origin? CaptureOrigin(string directory){var snapshot=ReadSnapshot(directory,true);if(snapshot is null)return null;var value=Parse(snapshot.Bytes,true);if(value.ContainsKey("mumble_has_quit_normally")&&!value["mumble_has_quit_normally"]!.GetValue<bool>())return null;return new Origin(snapshot);}
 public static bool OriginUnchanged(Origin origin){var current=CaptureOrigin(origin.Snapshot.Directory);return current is not null&&Same(origin.Snapshot,current.Snapshot);}
 /// <summary>
 /// The directory must be named WeltaRio, and its parent must hold GodsWar.exe.
 /// </summary>
 private static Snapshot? ReadSnapshot(string directory,bool allowMissingFlag){try{var resolved=Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);if(!Path.GetFileName(resolved).Equals("WeltaRio",StringComparison.OrdinalIgnoreCase))return null;var live=Path.GetDirectoryName(resolved);if(live is null||!File.Exists(Path.Combine(live,"GodsWar.exe")))return null;var profile=Path.Combine(resolved,"mumble-settings.json");if(!Plain(profile))return null;
  // One open handle yields the profile identity, bytes and metadata; shared access lets
  // Mumble's cleanup write proceed while the identity checks reject mismatched snapshots.
  using var stream=new FileStream(profile,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete);
  // Files outside 2 to 1048576 bytes are rejected, and the identity is taken before reading.
  if(stream.Length is<2 or>1048576||!GetFileInformationByHandle(stream.SafeFileHandle,out var before))return null;var bytes=new byte[checked((int)stream.Length)];stream.ReadExactly(bytes);
  // Identity, times and length are compared again after the read, and the path is rechecked for
  // reparse points, so a file changed mid-read yields null.
  if(!GetFileInformationByHandle(stream.SafeFileHandle,out var after)||before.Identity!=after.Identity||before.Write.Value!=after.Write.Value||before.Creation.Value!=after.Creation.Value||stream.Length!=bytes.Length||!Plain(profile))return null;
  // The snapshot records the metadata taken after the read.
  Parse(bytes,allowMissingFlag);return new(resolved,profile,bytes,after.Identity,after.Write.Value,after.Creation.Value);}
 catch(Exception ex)when(ex is IOException or InvalidDataException or UnauthorizedAccessException or JsonException or ArgumentException or InvalidOperationException or FormatException or OverflowException){return null;}}
 /// <summary>
 /// Bytes are compared by content because record equality would compare the arrays by reference.
 /// </summary>
 private static bool Same(Snapshot a,Snapshot b)=>a.Directory==b.Directory&&a.Profile==b.Profile&&a.Identity==b.Identity&&a.WriteTime==b.WriteTime&&a.CreationTime==b.CreationTime&&a.Bytes.AsSpan().SequenceEqual(b.Bytes);
 public static bool MarkClean(Snapshot? snapshot,OwnedTermination proof,Process client,string expectedExe){string? temporary=null;
  // temporary names a file still to delete in finally; it is cleared once File.Replace succeeds.
  try{
   // The exit code is cast unchecked because the intentional code is unsigned and Process.ExitCode
   // is an int.
   if(snapshot is null||!proof.Verified||!proof.CleanOrigin||!string.Equals(proof.ProfileDirectory,snapshot.Directory,StringComparison.OrdinalIgnoreCase)||proof.RequestedExitCode!=OwnedJob.IntentionalExitCode||proof.ObservedExitCode!=OwnedJob.IntentionalExitCode||!client.HasExited||client.ExitCode!=unchecked((int)OwnedJob.IntentionalExitCode)||client.Id!=proof.Pid||client.StartTime.Ticks!=proof.StartTicks||!string.Equals(Path.GetFullPath(expectedExe),proof.Executable,StringComparison.OrdinalIgnoreCase))return false;
   // The profile is re-read and must match the snapshot exactly before any write.
   var before=Capture(snapshot.Directory);if(before is null||!Same(snapshot,before))return false;var tree=Parse(snapshot.Bytes);var replacement=(JsonObject)tree.DeepClone();replacement["mumble_has_quit_normally"]=true;
   // Removing the flag from both trees and comparing them confirms the replacement differs only in
   // that flag.
   var expected=(JsonObject)tree.DeepClone();var actual=(JsonObject)replacement.DeepClone();expected.Remove("mumble_has_quit_normally");actual.Remove("mumble_has_quit_normally");if(!JsonNode.DeepEquals(expected,actual))return false;
   // A random name in the profile's directory satisfies WriteTemporary's same-directory rule, and
   // CreateNew fails on a name clash.
   temporary=Path.Combine(snapshot.Directory,$"mumble-controlled-exit-{Guid.NewGuid():N}.tmp");var bytes=Encoding.UTF8.GetBytes(replacement.ToJsonString(new JsonSerializerOptions{WriteIndented=true}));WriteTemporary(temporary,snapshot.Profile,bytes);
   // A second capture just before File.Replace narrows the window for outside changes; no backup
   // file is kept.
   before=Capture(snapshot.Directory);if(before is null||!Same(snapshot,before)||!Plain(temporary))return false;File.Replace(temporary,snapshot.Profile,null);temporary=null;return true;}
  catch(Exception ex)when(ex is IOException or InvalidDataException or UnauthorizedAccessException or JsonException or ArgumentException or InvalidOperationException or FormatException){return false;}
  finally{if(temporary is not null)try{File.Delete(temporary);}catch(IOException){}catch(UnauthorizedAccessException){}}}
 /// <summary>
 /// Origin wraps a snapshot read under the rule that allows a missing flag.
 /// </summary>
 public sealed record Snapshot(string Directory,string Profile,byte[] Bytes,string Identity,long WriteTime,long CreationTime);public sealed record Origin(Snapshot Snapshot);}
