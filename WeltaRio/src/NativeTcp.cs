/*
 * Reports whether a specific running process holds an established IPv4 TCP connection to a given
 * address and port, read from the Windows owner-PID TCP table. HasEstablished checks the process's
 * start time and image path, sizes and fetches the table, copies it to managed memory, scans it
 * with ContainsEstablished, then checks identity again so a process that exited meanwhile is not
 * matched. Every failure or exception yields false rather than an error.
 */
using System.Buffers.Binary;
using System.Buffers;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
namespace WeltaRio;
static class NativeTcp {
 [DllImport("iphlpapi.dll",SetLastError=true)] static extern uint GetExtendedTcpTable(nint table,ref int size,bool order,int family,int tableClass,uint reserved);
 [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)] static extern bool QueryFullProcessImageName(nint process,uint flags,StringBuilder path,ref uint size);
 /// <summary>
 /// Expects a 4-byte little-endian row count followed by 24-byte rows, so two rows need at least 52
 /// bytes, and a larger count returns false. A row matches when its first field is 5, the PID at
 /// offset 20 matches, bytes 12 to 15 equal the address, and the big-endian port at offset 16
 /// matches.
 /// </summary>
 internal static bool ContainsEstablished(ReadOnlySpan<byte> table,int pid,System.Net.IPAddress address,int port){
  if(table.Length<4||pid<=0||port<1||port>65535||address.AddressFamily!=System.Net.Sockets.AddressFamily.InterNetwork)return false;
  var count=BinaryPrimitives.ReadUInt32LittleEndian(table);if(count>(uint)((table.Length-4)/24))return false;
  var wanted=address.GetAddressBytes();
  for(int i=0;i<count;i++){var row=table.Slice(4+i*24,24);if(BinaryPrimitives.ReadUInt32LittleEndian(row)==5&&BinaryPrimitives.ReadUInt32LittleEndian(row[20..])==pid&&row[12..16].SequenceEqual(wanted)&&BinaryPrimitives.ReadUInt16BigEndian(row[16..])==port)return true;}
  return false;
 }
 static bool Identity(System.Diagnostics.Process process,DateTime start,string exe){
  // False when the process has exited, its start time differs, or its image path differs from exe,
  // compared case-insensitively. Exceptions also give false.
  try{if(process.HasExited||process.StartTime!=start)return false;var sb=new StringBuilder(32768);uint n=(uint)sb.Capacity;return QueryFullProcessImageName(process.Handle,0,sb,ref n)&&string.Equals(Path.GetFullPath(sb.ToString()),Path.GetFullPath(exe),StringComparison.OrdinalIgnoreCase);}catch{return false;}
 }
 /// <summary>
 /// The first call only learns the size, which is capped at 16 MiB. Result 122 with a new size
 /// means the table grew, so up to three allocations are tried. Each buffer is freed in finally.
 /// </summary>
 public static bool HasEstablished(System.Diagnostics.Process process,DateTime start,string exe,string host,int port){if(!System.Net.IPAddress.TryParse(host,out var address)||address.AddressFamily!=System.Net.Sockets.AddressFamily.InterNetwork||!Identity(process,start,exe))return false;try{int size=0;var r=GetExtendedTcpTable(nint.Zero,ref size,false,2,5,0);if(r!=122||size<4||size>16777216)return false;for(int attempt=0;attempt<3;attempt++){int requested=size;var buffer=Marshal.AllocHGlobal(requested);try{r=GetExtendedTcpTable(buffer,ref size,false,2,5,0);if(r==122){if(size<4||size>16777216)return false;continue;}if(r!=0||size<4||size>requested)return false;var copy=new byte[size];Marshal.Copy(buffer,copy,0,size);return ContainsEstablished(copy,process.Id,address,port)&&Identity(process,start,exe);}finally{Marshal.FreeHGlobal(buffer);}}}catch{return false;}return false;
 }
}
sealed record NativeBoundState(string Epoch,long Generation,long Sequence,string Room,bool Bound,long Stamp);
sealed class VoiceSetupException:IOException{public VoiceSetupException():base("Voice setup needs attention."){}}
