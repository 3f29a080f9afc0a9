/*
 * Finds the top-level windows of one verified process and minimizes its single main window when no
 * modal dialog is open. Inspect enumerates every window, keeping the process's visible, enabled,
 * unowned windows as roots. It flags a modal when a visible owned window has a disabled owner in
 * the same process, and it checks identity before and after enumeration.
 */
using System.Buffers.Binary;
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text;
namespace WeltaRio;
static class OwnedVoiceWindows {
 [DllImport("user32.dll")] static extern bool EnumWindows(Callback callback,nint data);
 [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(nint window,out uint pid);
 [DllImport("user32.dll")] static extern bool IsWindowVisible(nint window);
 [DllImport("user32.dll")] static extern bool IsWindowEnabled(nint window);
 [DllImport("user32.dll")] static extern bool IsIconic(nint window);
 [DllImport("user32.dll")] static extern nint GetWindow(nint window,uint command);
 [DllImport("user32.dll")] static extern bool ShowWindowAsync(nint window,int command);
 delegate bool Callback(nint window,nint data);
 [DllImport("kernel32.dll",CharSet=CharSet.Unicode)] static extern bool QueryFullProcessImageName(nint process,uint flags,StringBuilder path,ref uint length);
 /// <summary>
 /// Same identity rule as NativeTcp: an unchanged start time and a matching image path.
 /// </summary>
 static bool Identity(System.Diagnostics.Process process,DateTime start,string exe){try{if(process.HasExited||process.StartTime!=start)return false;var sb=new StringBuilder(32768);uint n=32768;return QueryFullProcessImageName(process.Handle,0,sb,ref n)&&string.Equals(Path.GetFullPath(sb.ToString()),Path.GetFullPath(exe),StringComparison.OrdinalIgnoreCase);}catch{return false;}}
 /// <summary>
 /// Windows of other processes, and hidden windows, are skipped. If identity fails afterwards, the
 /// result is discarded as not modal with no roots.
 /// </summary>
 static (bool Modal,List<nint> Roots) Inspect(System.Diagnostics.Process process,DateTime start,string exe){if(!Identity(process,start,exe))return(false,new List<nint>());var roots=new List<nint>();bool modal=false;uint expected=(uint)process.Id;EnumWindows((window,_)=>{GetWindowThreadProcessId(window,out uint pid);if(pid!=expected||!IsWindowVisible(window))return true;var owner=GetWindow(window,4);if(owner==nint.Zero){if(IsWindowEnabled(window))roots.Add(window);}else{GetWindowThreadProcessId(owner,out uint ownerPid);if(ownerPid==expected&&!IsWindowEnabled(owner))modal=true;}return true;},nint.Zero);return Identity(process,start,exe)?(modal,roots):(false,new List<nint>());}
 public static bool HasModal(System.Diagnostics.Process process,DateTime start,string exe)=>Inspect(process,start,exe).Modal;
 /// <summary>
 /// Refuses when a modal is open or there is not exactly one root. An already minimized window
 /// counts as success, otherwise command 6 is posted without waiting.
 /// </summary>
 public static bool MinimizeMain(System.Diagnostics.Process process,DateTime start,string exe){var s=Inspect(process,start,exe);if(s.Modal||s.Roots.Count!=1||!Identity(process,start,exe))return false;return IsIconic(s.Roots[0])||ShowWindowAsync(s.Roots[0],6);}
}
