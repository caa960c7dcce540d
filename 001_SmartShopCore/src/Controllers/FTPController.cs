/*
 * Uploads local image files to the FTP server named in settings, calling Resize on each path
 * before reading it. Uploaded file names are recorded in a list the caller owns, so later calls
 * skip files already sent. Returns true when uploading is disabled or the loop completes, and
 * false when a connection setting is blank or a WebException occurs. Other exceptions propagate to
 * the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace SmartShop.Core.Controllers
{
    public static class FTPController
    {
        public static bool UploadImages(List<string> filePaths, ref List<string> uploadImagesList, string entityId)
        {
            try
            {
                // When uploading is disabled the list is left untouched.
                if (!eCommerce.Settings.FTP.UploadToServer)
                {
                    return true;
                }

                // URL is required even though this method does not use it.
                if (string.IsNullOrWhiteSpace(eCommerce.Settings.FTP.Server) ||
                    string.IsNullOrWhiteSpace(eCommerce.Settings.FTP.URL) ||
                    string.IsNullOrWhiteSpace(eCommerce.Settings.FTP.User) ||
                    string.IsNullOrWhiteSpace(eCommerce.Settings.FTP.Password))
                {
                    return false;
                }

                foreach (var filePath in filePaths)
                {
                    // Files are matched by name only, so a second path with the same file name is
                    // skipped.
                    if (!uploadImagesList.Contains(Path.GetFileName(filePath)))
                    {
                        new Controllers.ImagesController().Resize(filePath);

                        // FTP Post
                        var request = (FtpWebRequest)WebRequest.Create(eCommerce.Settings.FTP.Server.TrimEnd('/') + "/" + Path.GetFileName(filePath));
                        request.Method = WebRequestMethods.Ftp.UploadFile;
                        // Timeout is in milliseconds, so 3,000,000 is 50 minutes.
                        request.Timeout = 3000000;
                        request.Credentials = new NetworkCredential(eCommerce.Settings.FTP.User, eCommerce.Settings.FTP.Password);

                        byte[] bytes = null;
                        using (FileStream stream = File.OpenRead(filePath))
                        {
                            // An empty file is skipped without being recorded, so a later call
                            // will try it again.
                            if (stream.Length == 0)
                            {
                                continue;
                            }

                            bytes = new byte[stream.Length];
                            stream.Read(bytes, 0, bytes.Length);
                            stream.Close();
                        }
                        request.ContentLength = bytes.Length;
                        request.UsePassive = true;
                        request.UseBinary = true;
                        request.ServicePoint.ConnectionLimit = bytes.Length;
                        request.EnableSsl = true;
                        using (Stream stream = request.GetRequestStream())
                        {
                            stream.Write(bytes, 0, bytes.Length);
                            stream.Close();
                        }
                        using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
                        {
                            response.Close();
                        }

                        // A name is recorded only after the server responds. A WebException
                        // partway through leaves the earlier names in the list and returns false.
                        uploadImagesList.Add(Path.GetFileName(filePath));
                    }
                }
            }
            catch (WebException e)
            {
                // entityId is used only to identify the failing entity in the log.
                eCommerce.SmartApp.Logger.Error(e, "Error UploadImages. EntityID: " + entityId + ". Error: " + e.Message + ". InnerException: " + (e.InnerException != null ? e.InnerException.Message : string.Empty) + ". StackTrace: " + e.StackTrace);
                return false;
            }

            return true;
        }
    }
}
