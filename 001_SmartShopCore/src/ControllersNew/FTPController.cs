/*
 * Pushes local image files to an FTP server over TLS, resizing each one first, and records the
 * file names it has sent in a list the caller owns, so repeated calls skip them. Settings decide
 * whether uploading happens at all. All four connection settings must be non-blank before any file
 * is touched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using SmartShop.Core.ControllersNew;

namespace SmartShop.Core.ControllersNew
{
    public static class FTPController
    {
        /// <summary>
        /// Returns true when uploading is turned off or every pending file went through. Returns
        /// false when a setting is blank or a WebException occurs; other exception types are not
        /// caught here. Names added to uploadImagesList before a failure stay there.
        /// </summary>
        public static bool UploadImages(List<string> filePaths, ref List<string> uploadImagesList, string entityId)
        {
            try
            {
                //Redimensiona ficheiro e coloca no server para ser utilizado com web service
                if (eCommerce.Settings.FTP.UploadToServer == false)
                    return true;

                if (string.IsNullOrWhiteSpace(eCommerce.Settings.FTP.Server) || string.IsNullOrWhiteSpace(eCommerce.Settings.FTP.URL) || string.IsNullOrWhiteSpace(eCommerce.Settings.FTP.User) || string.IsNullOrWhiteSpace(eCommerce.Settings.FTP.Password))
                    return false;

                foreach (var filePath in filePaths)
                {
                    // Deduplication is by bare file name, so two paths ending in the same name
                    // upload only once per list.
                    if (!uploadImagesList.Contains(Path.GetFileName(filePath)))
                    {
                        // Resize runs before the file is read, so the bytes sent are whatever it
                        // leaves on disk.
                        new ImagesController().Resize(filePath);

                        FtpWebRequest ftp = (FtpWebRequest)WebRequest.Create(eCommerce.Settings.FTP.Server.TrimEnd('/') + "/" + Path.GetFileName(filePath));
                        ftp.Method = WebRequestMethods.Ftp.UploadFile;
                        ftp.Timeout = 3000000;// 3000 seconds
                        ftp.Credentials = new NetworkCredential(eCommerce.Settings.FTP.User, eCommerce.Settings.FTP.Password);

                        byte[] fileContents = null;
                        using (FileStream fs = File.OpenRead(filePath))
                        {
                            // An empty file is skipped without being recorded, so a later call
                            // tries it again.
                            if (fs.Length == 0)
                                continue;

                            fileContents = new byte[fs.Length];
                            fs.Read(fileContents, 0, fileContents.Length);
                            fs.Close();
                        }

                        ftp.ContentLength = fileContents.Length;
                        ftp.UsePassive = true;
                        ftp.UseBinary = true;
                        ftp.ServicePoint.ConnectionLimit = fileContents.Length;
                        ftp.EnableSsl = true;

                        using (Stream rs = ftp.GetRequestStream())
                        {
                            rs.Write(fileContents, 0, fileContents.Length);
                            rs.Close();
                        }

                        using (FtpWebResponse ftpResponse = (FtpWebResponse)ftp.GetResponse())
                        {
                            ftpResponse.Close();
                        }

                        // The name is recorded only after the server response, so a transfer that
                        // throws is retried on the next call.
                        uploadImagesList.Add(Path.GetFileName(filePath));
                    }
                }
            }
            catch (WebException e)
            {
                eCommerce.SmartApp.Logger.Error(e, $"Error UploadImages. EntityID: {entityId}. Error: {e.Message}. InnerException: {(e.InnerException != null ? e.InnerException.Message : string.Empty)}. StackTrace: {e.StackTrace}");
                return false;
            }

            return true;
        }
    }
}
