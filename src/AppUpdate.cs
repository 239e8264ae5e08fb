/*
 * Checks the published update manifest at start. Only a mandatory version newer than this one
 * stops the program; an unreachable server or a bad manifest lets it start.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace DriverBox {
    internal static class AppUpdate {
        /// <summary>
        /// Used when DriverBox.exe.config has no UpdateManifestUrl setting.
        /// </summary>
        public const string ManifestUrl = "https://devicehub.example/driverbox/update.json";
        internal sealed class Manifest {
            public string version { get; set; }
            public bool mandatory { get; set; }
            public string url { get; set; }
        }
        public static bool EnforceMandatoryUpdate() {
            Manifest required = Required(ConfigurationManager.AppSettings["UpdateManifestUrl"] ?? ManifestUrl, Assembly.GetExecutingAssembly().GetName().Version);
            if (required == null) return true;
            MessageBox.Show("Эта версия DriverBox больше не поддерживается. Нужна версия " + required.version + ".\nСкачайте её: " + required.url,
                "Обязательное обновление DriverBox", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        /// <summary>
        /// The manifest when it publishes a mandatory version newer than running, otherwise null.
        /// </summary>
        internal static Manifest Required(string address, Version running) {
            try {
                var request = (HttpWebRequest)WebRequest.Create(address);
                request.Timeout = request.ReadWriteTimeout = 5000;
                using (WebResponse response = request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) {
                    Manifest manifest = new JavaScriptSerializer().Deserialize<Manifest>(reader.ReadToEnd());
                    Version published;
                    return manifest != null && manifest.mandatory && Version.TryParse(manifest.version, out published) && published > running ? manifest : null;
                }
            } catch (Exception error) when (error is WebException || error is IOException || error is ArgumentException || error is InvalidOperationException || error is NotSupportedException || error is FormatException) {
                return null;
            }
        }
    }
}
