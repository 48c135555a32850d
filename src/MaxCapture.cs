using System;
using System.IO;

namespace TalmeNex.Raya.Max
{
    /// <summary>
    /// Captures the active 3ds Max viewport through MAXScript.
    /// </summary>
    internal static class MaxCapture
    {
        /// <summary>(base64, mime) of the active viewport as PNG, or (null, null) when nothing was captured.</summary>
        public static (string base64, string mime) Capture()
        {
            var path = Path.Combine(Path.GetTempPath(), "raya-capture-" + Guid.NewGuid().ToString("N") + ".png");
            try
            {
                var script = "(local dib = gw.getViewportDib(); dib.filename = @\"" + path + "\"; save dib; close dib)";
                if (!ManagedServices.MaxscriptSDK.ExecuteMaxscriptCommand(script) || !File.Exists(path))
                {
                    RayaLog.Write("captureView: the viewport was not saved");
                    return (null, null);
                }
                return (Convert.ToBase64String(File.ReadAllBytes(path)), "image/png");
            }
            catch (Exception ex)
            {
                RayaLog.Write("captureView failed", ex);
                return (null, null);
            }
            finally
            {
                try { File.Delete(path); } catch { }
            }
        }
    }
}
