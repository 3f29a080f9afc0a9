/*
 * Ties one launched child process to a Windows job created with kill-on-close, so closing the job
 * handle ends the child and its descendants. Assign records the child's pid, start time and image
 * path once, and any launch origin must be set before that. TerminateOwned rechecks that identity,
 * ends the whole job with a fixed exit code, waits, and reports whether the observed code matched.
 * The handle is disposed after any termination attempt, so each instance serves one child.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
namespace WeltaRio;
/// <summary>
/// Verified is true only when the observed exit code equals the requested one; CleanOrigin is true
/// only when a launch origin was kept.
/// </summary>
internal sealed record OwnedTermination(int Pid,long StartTicks,string Executable,uint RequestedExitCode,uint ObservedExitCode,bool Verified,bool CleanOrigin,string ProfileDirectory);
// Job termination is valid mutation ownership only for the still-open handle and assigned child.
internal sealed class OwnedJob:IDisposable{
 /// <summary>
 /// The exit code used for the job termination, compared afterwards against the child's exit code.
 /// </summary>
 public const uint IntentionalExitCode=0xA57E1101;
 [StructLayout(LayoutKind.Sequential)]struct Basic{public long ProcessTime,JobTime;public uint Flags;public nuint MinWorkingSet,MaxWorkingSet;public uint ActiveProcesses;public nuint Affinity;public uint Priority,Scheduling;}
 [StructLayout(LayoutKind.Sequential)]struct Io{public ulong ReadOps,WriteOps,OtherOps,ReadBytes,WriteBytes,OtherBytes;}
 [StructLayout(LayoutKind.Sequential)]struct Extended{public Basic Basic;public Io Io;public nuint ProcessMemory,JobMemory,PeakProcessMemory,PeakJobMemory;}
 [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)]static extern SafeFileHandle CreateJobObject(nint attributes,string? name);
 [DllImport("kernel32.dll",SetLastError=true)]static extern bool SetInformationJobObject(SafeFileHandle job,int info,ref Extended limits,int size);
 [DllImport("kernel32.dll",SetLastError=true)]static extern bool AssignProcessToJobObject(SafeFileHandle job,nint process);
 [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)]static extern bool QueryFullProcessImageName(nint process,uint flags,StringBuilder path,ref uint size);
 [DllImport("kernel32.dll",SetLastError=true)]static extern bool IsProcessInJob(nint process,SafeFileHandle job,out bool result);
 [DllImport("kernel32.dll",SetLastError=true)]static extern bool TerminateJobObject(SafeFileHandle job,uint code);
 /// <summary>
 /// assignedPid of zero means no child has been assigned yet.
 /// </summary>
 readonly SafeFileHandle handle;int assignedPid;long assignedStartTicks;string assignedExe="";
 /// <summary>
 /// An origin is kept only if OriginUnchanged accepts it; otherwise null is stored, which later
 /// makes CleanOrigin false.
 /// </summary>
 ControlledExitProfile.Origin? launchOrigin;public void SetLaunchOrigin(ControlledExitProfile.Origin origin){if(assignedPid!=0)throw new InvalidOperationException("Voice launch origin must precede process assignment");launchOrigin=origin is not null&&ControlledExitProfile.OriginUnchanged(origin)?origin:null;}
 /// <summary>
 /// Flag 0x2000 is kill-on-job-close and info class 9 is extended limit information, so disposing
 /// the handle ends every process in the job.
 /// </summary>
 public OwnedJob(){handle=CreateJobObject(nint.Zero,null);var limits=new Extended();limits.Basic.Flags=0x00002000;if(handle.IsInvalid||!SetInformationJobObject(handle,9,ref limits,Marshal.SizeOf<Extended>())){handle.Dispose();throw new IOException("Voice child safety job unavailable");}}
 string ProcessImage(Process client){var sb=new StringBuilder(32768);uint n=32768;if(!QueryFullProcessImageName(client.Handle,0,sb,ref n))throw new IOException("Voice child identity unavailable");return Path.GetFullPath(sb.ToString());}
 public void Assign(Process process){
  if(assignedPid!=0)throw new InvalidOperationException("A voice job already has its root child");
  // Identity is read before assignment, so a failed read or assignment throws with no fields
  // written.
  int pid=process.Id;long ticks=process.StartTime.Ticks;string exe=ProcessImage(process);
  if(!AssignProcessToJobObject(handle,process.Handle))throw new IOException("Voice child safety assignment failed");
  assignedPid=pid;assignedStartTicks=ticks;assignedExe=exe;
 }
 public async Task<OwnedTermination> TerminateOwned(Process client,DateTime expectedStart,string expectedExe,CancellationToken token){
  string exe=Path.GetFullPath(expectedExe);
  // Comparing start time as well as pid rejects another process that reused the pid.
  if(client.Id!=assignedPid||expectedStart.Ticks!=assignedStartTicks||!string.Equals(exe,assignedExe,StringComparison.OrdinalIgnoreCase)||client.StartTime!=expectedStart)throw new InvalidOperationException("Voice child identity changed");
  // An already exited child is not terminated; Verified and CleanOrigin are false.
  if(client.HasExited){uint code=unchecked((uint)client.ExitCode);handle.Dispose();return new OwnedTermination(client.Id,expectedStart.Ticks,exe,IntentionalExitCode,code,false,false,launchOrigin?.Snapshot.Directory);}
  // Image path and job membership are rechecked on the live process just before termination.
  if(!string.Equals(ProcessImage(client),exe,StringComparison.OrdinalIgnoreCase)||!IsProcessInJob(client.Handle,handle,out bool inJob)||!inJob)throw new InvalidOperationException("Voice process is not the owned job child");
  if(!TerminateJobObject(handle,IntentionalExitCode)){handle.Dispose();throw new IOException("Owned voice job could not be terminated");}
  try{
   // If the wait throws, the finally still closes the handle.
   await VoiceDeadline.Run(async t=>{await client.WaitForExitAsync(t);return true;},token,3000);
   uint observed=unchecked((uint)client.ExitCode);
   return new OwnedTermination(client.Id,expectedStart.Ticks,exe,IntentionalExitCode,observed,observed==IntentionalExitCode,launchOrigin is not null,launchOrigin?.Snapshot.Directory);
  }finally{handle.Dispose();}
 }
 /// <summary>
 /// Disposing without TerminateOwned still ends the child through kill-on-close.
 /// </summary>
 public void Dispose()=>handle.Dispose();
}
