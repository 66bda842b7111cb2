/*
 * Decides whether an application needs updating and, if so, launches the updater program. The
 * version in an "<appName>.version" file beside the executable is compared against one fetched
 * from a web service, and the "<appName>.beta" file chooses the beta channel. The check stores the
 * fetched version in the shared RemoteVersion property, which ActualizarAplicacion then passes on
 * the updater's command line, so the check must run first. Every remote check also posts an
 * activity report. That report carries a computer id kept in the registry, the user and machine
 * names, and hardware details gathered by SystemInfo from the registry and WMI. Get and Post are
 * the HTTP helpers, and GetListFilesLastVersion turns the server's file list into Archivo entries.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;

namespace AlveRen.Updater
{
    public class VersionControl
    {
        public const string UrlService = "updates.example/AppControl";
        /// <summary>
        /// Folder of the running executable; the .version and .beta files and the updater are all
        /// resolved here.
        /// </summary>
        public static string DirPath
        {
            get
            {
                return Path.GetDirectoryName(AppLocation);
            }
        }
        public static string AppLocation
        {
            get
            {
                return Application.ExecutablePath;
            }
        }
        public static string UpdaterLocation
        {
            get
            {
                // The updater is expected to sit in the same folder as the application.
                return DirPath + "\\AlveRen.Updater.exe";
            }
        }
        public static string RemoteVersion { get; set; }
        /// <summary>
        /// Starts the updater only when SeRequiereActualizacion is true; that call is also what
        /// fills RemoteVersion for the arguments.
        /// </summary>
        public static void ActualizarAplicacion(string appName, string exeName = null, bool esperarTermina = false, bool modoOculto = false)
        {
            if (SeRequiereActualizacion(appName))
            {
                // Defaults to the file name of the running executable.
                if (string.IsNullOrWhiteSpace(exeName))
                    exeName = Path.GetFileName(AppLocation);
                // Arguments are separated by spaces, so spaces in the folder are replaced with '*'
                // to keep it one argument. appName and exeName are quoted for the same reason.
                var arguments = $"{DirPath.Replace(" ", "*")} \"{appName}\" \"{exeName}\" {RemoteVersion} {(modoOculto ? "hide" : "show")}";
                Console.WriteLine(arguments);
                if (esperarTermina)
                {
                    using (Process proc = Process.Start(UpdaterLocation, arguments))
                    {
                        // Waits at most 300000 ms (five minutes); disposing releases only the
                        // process handle, so an updater still running after the timeout keeps
                        // running.
                        proc.WaitForExit(300000);
                    }
                }
                else
                {
                    // The null check covers Process.Start returning no process; the handle is
                    // released at once, without waiting.
                    Process.Start(UpdaterLocation, arguments)?.Dispose();
                }
            }
        }
        public static bool SeRequiereActualizacion(string appName)
        {

           if (GetLocalVersion(appName).IsNewer(GetRemoteVersion(appName)))
                return true;
            else
                return false;            
        }
        /// <summary>
        /// The beta flag is interpolated as "True" or "False" in the query string.
        /// </summary>
        public static Version GetRemoteVersion(string appName)
        {
            bool beta = GetBetaMode(appName);
            string remoteVersion = null;
            try
            {
                remoteVersion = Get($"https://{UrlService}/App/GetData.asmx/getLastVersionBeta?appName={appName}&beta={beta}");
                RemoteVersion = remoteVersion;
            } catch
            {
                // Get already converts WebException to null, so this covers other exceptions;
                // remoteVersion stays null and null is returned below.
                RemoteVersion = "0.0.0.0";
            }
            // Activity is reported on every check, whether or not the version request succeeded.
            ReportActivity(appName);
            try
            {
                // A null response or the literal reply "error" yields null, so no update is
                // started.
                if (remoteVersion != null && remoteVersion != "error")
                {
                    var version = new Version(remoteVersion);
                    RemoteVersion = version.ToString();
                    return version;
                }
                else
                    return null;
            }catch
            {
                return new Version("0.0.0.0");
            }
        }
        public static Version GetLocalVersion(string appName)
        {
            string localVersion = null;
            string path = $"{DirPath}\\{appName}.version";
            try
            {
                localVersion = File.ReadAllText(path).Trim();
            }
            catch (Exception)
            {
                try
                {
                    File.WriteAllText(path, "0.0.0.0");
                }
                catch (Exception) { }
                localVersion = "0.0.0.0";
            }
            if (localVersion != null)
                return new Version(localVersion);
            else
                return null;
        }
        /// <summary>
        /// Only the exact trimmed content "1" enables beta; a missing file or any other text gives
        /// false.
        /// </summary>
        public static bool GetBetaMode(string appName)
        {
            string beta = null;
            string path = $"{DirPath}\\{appName}.beta";
            try
            {
                beta = File.ReadAllText(path).Trim();
            }
            catch (Exception)
            {
                beta = "0";
            }
            return beta == "1" ? true : false;
        }
        /// <summary>
        /// If the first write fails, the file is created and the write retried; a second failure
        /// propagates to the caller.
        /// </summary>
        public static void SetLocalVersion(string appName, string version)
        {
            string path = $"{DirPath}\\{appName}.version";
            try
            {
                File.WriteAllText(path, version);
            }
            catch
            {
                File.Create(path).Dispose();
                File.WriteAllText(path, version);
            }
        }
        /// <summary>
        /// Returns the response body as text, or null on WebException, which includes HTTP error
        /// statuses raised by GetResponse. A malformed URI throws from WebRequest.Create, outside
        /// the try.
        /// </summary>
        public static string Get(string uri)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            request.UserAgent = "Mozilla/5.0 (Windows NT 6.1; Win64; x64; rv:47.0) Gecko/20100101 Firefox/47.0";
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (Stream stream = response.GetResponseStream())
                using (StreamReader reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            } catch (WebException)
            {
                return null;
            }
        }
        /// <summary>
        /// Sends data as a JSON request body and returns the response text, or null on
        /// WebException.
        /// </summary>
        public static string Post(string uri, string data)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            request.UserAgent = "Mozilla/5.0 (Windows NT 6.1; Win64; x64; rv:47.0) Gecko/20100101 Firefox/47.0";
            request.Method = "POST";
            request.ContentType = "application/json";
            try
            {
                // The body must be fully written and the stream closed before GetResponse is
                // called.
                using (var streamWriter = new StreamWriter(request.GetRequestStream()))
                {
                    streamWriter.Write(data);
                    streamWriter.Flush();
                    streamWriter.Close();
                }
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (Stream stream = response.GetResponseStream())
                using (StreamReader reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (WebException)
            {
                return null;
            }
        }
        public static List<Archivo> GetListFilesLastVersion(string appName, bool beta)
        {
            var listaArchivos = new List<Archivo>();
            try
            {
                var response = Get($"https://{UrlService}/App/GetData.asmx/getListFilesAndSizeAndMD5Beta?appName={appName}&beta={beta}");
                var archivos = response.Split(';');
                foreach (var archivo in archivos)
                {
                    var datos = archivo.Split(',');
                    listaArchivos.Add(new Archivo
                    {
                        Nombre = datos[0],
                        Version = datos[1],
                        Size = long.Parse(datos[2]),
                        MD5 = datos[3]

                    });
                }
            }
            catch { }
            return listaArchivos;
        }
        /// <summary>
        /// The id is stored under HKLM\SOFTWARE\DevCenter as "computerId" and fetched from the
        /// service only when that value is absent. Opening the key for writing needs rights on
        /// HKLM; failures throw to the caller.
        /// </summary>
        public static string GetComputerId()
        {

            string computerId = "";

            // Abrir la clave del registro o crearla si no existe
            RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\DevCenter", true);
            if (key != null)
            {
                if (key.GetValue("computerId") != null)
                {
                    computerId = key.GetValue("computerId").ToString();
                }
                else
                {
                    computerId = VersionControl.Get("https://updates.example/AppControl/App/GetData.asmx/getNextComputerId");
                    // Establecer el valor de computerId en el registro
                    key.SetValue("computerId", computerId, RegistryValueKind.String);
                }
                key.Close();
            }
            else
            {                
                Registry.LocalMachine.CreateSubKey(@"SOFTWARE\DevCenter").Close();
                
                // The key now exists, so the repeated call takes the open-and-read path above.
                return GetComputerId();
            }
            return computerId;


        }
        /// <summary>
        /// Each field is gathered in its own try, so a failure leaves that field empty instead of
        /// stopping the report. Returns the service's response, or null when the post fails.
        /// </summary>
        public static string ReportActivity(string appName)
        {
            string computerId = "";
            try
            {
                computerId = GetComputerId();
            }
            catch
            {
            }
            string usuario = "";
            try
            {
                usuario = Environment.UserName;
            }
            catch { }
            string equipo = "";
            try
            {
                equipo = System.Environment.MachineName;
            }
            catch { }
            string version = "";
            try
            {
                version = GetLocalVersion(appName).ToString();
            }
            catch { }
            string systeminfo = "";
            try
            {
                systeminfo = SystemInfo.getHardwareInfo();
            }
            catch { }

            string data = $"{computerId}|{usuario}|{equipo}|{systeminfo}|{appName}|{version}";
            // Base64 keeps the quotes inside the hardware JSON from breaking the hand-built JSON
            // wrapper below.
            var pData = Base64Encode(data);
            string json = $"{{\"data\":\"{pData}\"}}";

            string uri = $"https://{UrlService}/App/SetData.asmx/postReportComputer";
            var result = Post(uri, json);
            return result;

        }
        public static string Base64Encode(string plainText)
        {
            var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
            return System.Convert.ToBase64String(plainTextBytes);
        }
    }
    /// <summary>
    /// Builds a small JSON object with CPU name, RAM in megabytes and OS description.
    /// </summary>
    public class SystemInfo
    {
        public static string getHardwareInfo()
        {
            try
            {
                // ':', ';' and ',' are stripped from the values, except that the OS keeps ';' as
                // its own separator. A null processor name makes Replace throw, which returns
                // "{}".
                var systemInfo = "{\"CPU\":\"" +
                     getProcessorName().Replace(":", "").Replace(";", "").Replace(",", "")
                     + "\",\"RAM\":\"" + GetRAM().Replace(":", "").Replace(";", "").Replace(",", "")
                     + "\",\"SO\":\"" + getOperatingSystemInfo().Replace(":", "").Replace(",", "")
                     + "\"}";
                return systemInfo;
            } catch
            {
                return "{}";
            }
            
        }
        /// <summary>
        /// Appends Caption, OSArchitecture and CSDVersion, each when present, for every
        /// Win32_OperatingSystem instance.
        /// </summary>
        public static String getOperatingSystemInfo()
        {
            string osName = "";
            using (var searcher = new System.Management.ManagementObjectSearcher("select * from Win32_OperatingSystem"))
            using (var results = searcher.Get())
            foreach (System.Management.ManagementObject o in results)
            {
                if (o["Caption"] != null)
                {
                    osName += o["Caption"].ToString() + ";"; //eg Microsoft Windows 7 Professional 
                }
                if (o["OSArchitecture"] != null)
                {
                    osName += o["OSArchitecture"].ToString() + ";"; //eg 32-bit
                }
                if (o["CSDVersion"] != null)
                {
                    osName += o["CSDVersion"].ToString();// eg Service Pack 1 
                }

                
            }
            return osName;
        }
        //Get Processor Information
        public static string getProcessorName()
        {
            //Process Sub Key
            RegistryKey pKey = Registry.LocalMachine.OpenSubKey("Hardware\\Description\\System\\CentralProcessor\\0", RegistryKeyPermissionCheck.ReadSubTree);
            
            //Get Value of ProcessorNameString
            using (pKey)
            if(pKey != null)
            {
                if (pKey.GetValue("ProcessorNameString") != null)
                {
                    return pKey.GetValue("ProcessorNameString").ToString();
                }
            }
            
            // Reached when the key or value is absent; getHardwareInfo then falls back to "{}".
            return null;
        }

        /// <summary>
        /// Sums the Capacity bytes of every memory module and divides by 1024 twice; two
        /// 8589934592-byte modules give 16384.
        /// </summary>
        public static string GetRAM()
        {
            decimal totalCapacity = 0;
            using (System.Management.ManagementClass memoryClass = new System.Management.ManagementClass("Win32_PhysicalMemory"))
            using (System.Management.ManagementObjectCollection memoryModules = memoryClass.GetInstances())
            foreach (System.Management.ManagementObject obj in memoryModules)
            {
                totalCapacity += System.Convert.ToDecimal(obj.Properties["Capacity"].Value);
            }
            decimal ramInMB = totalCapacity / 1024 / 1024;
            return ramInMB.ToString();
        }
    }

    /// <summary>
    /// One entry of the server's file list, as parsed by GetListFilesLastVersion.
    /// </summary>
    public class Archivo
    {
        public string Nombre { get; set; }
        public string Version { get; set; }
        public Int64 Size { get; set; }
        public string MD5 { get; set; }
        public string RutaArchivo { get; set; }
    }
}
