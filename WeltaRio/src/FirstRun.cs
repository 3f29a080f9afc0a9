/*
 * Builds or refreshes a voice client's JSON settings profile and its database in a private
 * directory before the client runs. Ensure refuses linked paths, reads any existing profile up to
 * 1 MiB and hands it to Prepare, which clones it, requires version 1, creates or validates an RSA
 * identity certificate and forces mute, push-to-talk and no-update settings, adding audio defaults
 * only for a brand-new profile. A missing database is copied from a template whose SHA-256 must
 * match, next to a server certificate that must match a fixed hash. Both files go through
 * temporary files in the same directory and are then moved into place.
 */
using System.Buffers.Binary;
using System.Buffers;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;
namespace WeltaRio;
static class FirstRun {
 /// <summary>
 /// Both are compared case-insensitively, against Convert.ToHexString of the template hash and
 /// against the certificate's SHA-256 hash string.
 /// </summary>
 internal const string PublicServerSha256 = "eaf374f6463dd8b86ccfd35f4f28d84daef447db4a129fa5ee902fe4bfa28176", TemplateSha256 = "978102499c72b5696f97e0727d87eadd5a7afb654b33be307633684a58d87430";
 /// <summary>
 /// Creates an empty sub-object when the key is absent or null, but a present non-object value,
 /// such as a string, throws instead of being overwritten.
 /// </summary>
 static JsonObject Group(JsonObject profile,string name){if(profile[name]==null)profile[name]=new JsonObject();return profile[name] as JsonObject??throw new InvalidDataException("Invalid profile category");}
 static void Set(JsonObject profile,string group,string key,JsonNode value)=>Group(profile,group)[key]=value;
 /// <summary>
 /// Decodes base64 PKCS#12 with an empty password into ephemeral key storage and accepts it only
 /// when an RSA private key exists whose public part equals the certificate's public key. On any
 /// failure the certificate is disposed before rethrowing, and on success the caller owns it. The
 /// decoded bytes are zeroed in every case.
 /// </summary>
 internal static X509Certificate2 LoadIdentity(string value){var raw=Convert.FromBase64String(value);try{var c=X509CertificateLoader.LoadPkcs12(raw,string.Empty,X509KeyStorageFlags.EphemeralKeySet);try{using var p=c.GetRSAPrivateKey();using var pub=c.GetRSAPublicKey();if(p==null||pub==null||!p.ExportRSAPublicKey().AsSpan().SequenceEqual(pub.ExportRSAPublicKey()))throw new InvalidDataException("Existing identity has no matching RSA key");return c;}catch{c.Dispose();throw;}}finally{CryptographicOperations.ZeroMemory(raw);} }
 /// <summary>
 /// Returns a base64 PFX with an empty password, which is the form LoadIdentity reads back.
 /// </summary>
 static string NewIdentity(){
  using var rsa=RSA.Create(2048);
  var request=new CertificateRequest("CN=WeltaRio Device",rsa,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1);
  // Marks the certificate as not a certificate authority, with basic constraints and key usage
  // both critical.
  request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false,false,0,true));
  request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature|X509KeyUsageFlags.KeyEncipherment,true));
  request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection{new("1.3.6.1.5.5.7.3.2")},false));
  request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey,false));
  // Validity starts five minutes in the past, so a clock slightly behind still treats the new
  // certificate as valid, and lasts five years.
  using var cert=request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5),DateTimeOffset.UtcNow.AddYears(5));
  // The exported bytes are zeroed once the base64 text exists, even if the conversion throws.
  byte[]? raw=null;try{raw=cert.Export(X509ContentType.Pfx,string.Empty);return Convert.ToBase64String(raw);}finally{if(raw!=null)CryptographicOperations.ZeroMemory(raw);}
 }
 /// <summary>
 /// Works on a deep clone, so the caller's object is left unchanged. createdIdentity is true when
 /// the certificate entry is missing or empty.
 /// </summary>
 internal static JsonObject Prepare(string privateVoiceDirectory,JsonObject? existing,out bool createdIdentity){
  if(!Path.IsPathFullyQualified(privateVoiceDirectory))throw new InvalidDataException("Private directory must be absolute");
  var isNew=existing==null;
  var profile=existing?.DeepClone().AsObject();
  if(profile==null){profile=new JsonObject();profile["settings_version"]=1;}
  // An existing profile without settings_version also fails, because null is not equal to 1.
  if(profile["settings_version"]?.GetValue<int>()!=1)throw new InvalidDataException("Unsupported profile version");
  var certificate=profile["certificate"]?.GetValue<string>();
  createdIdentity=string.IsNullOrEmpty(certificate);
  // An existing certificate is loaded only to prove it is usable and is disposed at once.
  if(createdIdentity)profile["certificate"]=NewIdentity();else{using var ignored=LoadIdentity(certificate!);}
  // These values are rewritten on every run, overriding user changes. For example, directory C:\v
  // gives C:/v/mumble-world1-v1.sqlite.
  Set(profile,"misc","database_location",Path.Combine(privateVoiceDirectory,"mumble-world1-v1.sqlite").Replace('\\','/'));
  Set(profile,"audio","mute",true);
  Set(profile,"audio","transmit_mode","PTT");
  Set(profile,"audio","unmute_on_undeaf",false);
  Set(profile,"network","reconnect_automatically",false);
  Set(profile,"network","auto_connect_to_last_server",false);
  Set(profile,"shortcuts","defined",new JsonArray());
  Set(profile,"overlay","enable_overlay",false);
  Set(profile,"ui","send_usage_statistics",false);
  Set(profile,"update","check_for_updates",false);
  Set(profile,"update","check_for_plugin_updates",false);
  Set(profile,"update","auto_update_plugins",false);
  // Audio devices, tray and consent flags are set only for a new profile, so later user choices
  // survive reruns.
  if(isNew){
   Set(profile,"audio","input_system","WASAPI");
   Set(profile,"audio","output_system","WASAPI");
   Set(profile,"audio_backend","wasapi_input","");
   Set(profile,"audio_backend","wasapi_output","");
   Set(profile,"audio_backend","wasapi_role","communications");
   Set(profile,"ui","hide_in_tray",true);
   Set(profile,"ui","disable_public_server_list",true);
   Set(profile,"misc","viewed_server_ping_consent_message",true);
   // Reads the values back and throws if they did not take effect.
   if(profile["audio"]?["input_system"]?.GetValue<string>()!="WASAPI"||profile["audio"]?["output_system"]?.GetValue<string>()!="WASAPI"||profile["audio_backend"]?["wasapi_input"]?.GetValue<string>()!=""||profile["audio_backend"]?["wasapi_output"]?.GetValue<string>()!="")throw new InvalidDataException("Known default configuration was not established");
   Set(profile,"misc","audio_wizard_has_been_shown",true);
   profile["mumble_has_quit_normally"]=true;
  }
  return profile;
 }
 internal static void ValidatePublicTemplate(byte[] bytes){if(!Convert.ToHexString(SHA256.HashData(bytes)).Equals(TemplateSha256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Unapproved public template");}
}
static class FirstRunStorage {
 /// <summary>
 /// Walks from the full path up through each parent and throws if any one is a reparse point. For
 /// example, C:\a\b checks C:\a\b, then C:\a, then C:\. GetAttributes throws when a part does not
 /// exist, so the path must already exist.
 /// </summary>
 internal static void Plain(string path){var full=Path.GetFullPath(path);while(full!=null){if((File.GetAttributes(full)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("Voice setup cannot use linked files.");var parent=Path.GetDirectoryName(full.TrimEnd(Path.DirectorySeparatorChar));if(parent==full)break;full=parent;}}
 /// <summary>
 /// Without publicDirectory, the template and certificate are read from the FirstRun subfolder of
 /// the directory.
 /// </summary>
 internal static void Ensure(string directory,string? publicDirectory=null){
  var d=Path.GetFullPath(directory);Plain(d);var profilePath=Path.Combine(d,"mumble-settings.json");var databasePath=Path.Combine(d,"mumble-world1-v1.sqlite");
  var hadProfile=File.Exists(profilePath);byte[]? oldRaw=null;JsonObject? existing=null;
  // The raw bytes are kept so the profile can be checked for outside changes just before it is
  // replaced.
  if(hadProfile){Plain(profilePath);if(new FileInfo(profilePath).Length>1048576)throw new InvalidDataException("Voice settings are too large.");oldRaw=File.ReadAllBytes(profilePath);existing=JsonNode.Parse(oldRaw) as JsonObject??throw new InvalidDataException("Voice settings are invalid.");}
  var profile=FirstRun.Prepare(d,existing,out var createdIdentity);
  // Writes the text returned by Companion.SafeProfile for the database path, encoded as UTF-8
  // without a byte order mark. The buffer is zeroed in finally.
  var profileBytes=new UTF8Encoding(false).GetBytes(Companion.SafeProfile(profile.ToJsonString(),databasePath));
  var createDatabase=!File.Exists(databasePath);byte[]? databaseBytes=null;
  // An existing database is kept as it is after the link check.
  if(!createDatabase)Plain(databasePath);
  else{
   var templateDir=publicDirectory??Path.Combine(d,"FirstRun");Plain(templateDir);var templatePath=Path.Combine(templateDir,"GalnolioPublicVoiceTrust.sqlite3");var certificatePath=Path.Combine(templateDir,"weltario-server-public.der");Plain(templatePath);Plain(certificatePath);
   // The certificate is only checked, never copied. It must have no private key, the fixed SHA-256
   // hash, and a validity period that includes now.
   databaseBytes=File.ReadAllBytes(templatePath);FirstRun.ValidatePublicTemplate(databaseBytes);using var certificate=X509CertificateLoader.LoadCertificate(File.ReadAllBytes(certificatePath));if(certificate.HasPrivateKey||!certificate.GetCertHashString(HashAlgorithmName.SHA256).Equals(FirstRun.PublicServerSha256,StringComparison.OrdinalIgnoreCase)||certificate.NotBefore.ToUniversalTime()>DateTime.UtcNow||certificate.NotAfter.ToUniversalTime()<=DateTime.UtcNow)throw new InvalidDataException("Voice trust data is invalid.");
  }
  // Random names avoid clashes, and staying in the same directory keeps the final moves within one
  // folder.
  var tempProfile=Path.Combine(d,"mumble-settings.first-run-"+Guid.NewGuid().ToString("N")+".tmp");
  var tempDatabase=Path.Combine(d,"mumble.first-run-"+Guid.NewGuid().ToString("N")+".tmp");
  try{ControlledExitProfile.WriteTemporary(tempProfile,profilePath,profileBytes);
   // If another writer created the database in the meantime, the move fails, that file is kept
   // after a link check, and finally deletes the temporary copy.
   if(createDatabase){ControlledExitProfile.WriteTemporary(tempDatabase,databasePath,databaseBytes);try{File.Move(tempDatabase,databasePath,false);}catch(IOException) when(File.Exists(databasePath)){Plain(databasePath);}}
   // The profile is replaced only if its bytes still equal those read earlier. A new profile is
   // moved without overwrite, so one created meanwhile makes the move throw.
   if(hadProfile){if(!File.Exists(profilePath)||!File.ReadAllBytes(profilePath).AsSpan().SequenceEqual(oldRaw!))throw new IOException("Voice settings changed during setup.");File.Replace(tempProfile,profilePath,null);}else File.Move(tempProfile,profilePath,false);
  }finally{if(File.Exists(tempProfile))File.Delete(tempProfile);if(File.Exists(tempDatabase))File.Delete(tempDatabase);CryptographicOperations.ZeroMemory(profileBytes);}
 }
}
