/*
 * Receives laboratory instrument files over a WCF service through a fixed order of calls.
 * InitFileTransfer looks up the equipment, makes sure a folder exists for that equipment and
 * month, and inserts a Draft EquipmentData record. The client keeps the Id of that record.
 * SendFile takes the Id, writes the bytes into the record's folder, inserts a Document for the
 * file and stores the record with status New; SetStatus marks the record TransferError instead.
 * Every database operation gets its connection from the context, closes it in a finally block and
 * acts as User(1).
 */
using LIB.BusinessObjects;
using LIB.Tools.Utils;

using MedProjectLib.BusinessObjects;

using NLog;
using System;
using System.Data.SqlClient;
using System.IO;
using System.ServiceModel;
using System.Web;

namespace LaboratoryDataReceiver
{
    public class LabDocReceiver : ILabDocReceiver
    {
        public LabDocReceiver()
        {
        }

        private static Logger _logger = LogManager.GetCurrentClassLogger();
        public long InitFileTransfer(string deviceId, string fileName)
        {
            // Zero tells the caller the call failed; exceptions inside the try are swallowed and
            // this value is returned.
            long result = 0;
            SqlConnection conn = DataBase.ConnectionFromContext();
            User user = new User(1);
            // Convert.ToInt64 runs before the try block, so a non-numeric deviceId throws to the
            // caller instead of returning 0.
            Equipment equipment = new Equipment(Convert.ToInt64(deviceId));
            try
            {
                equipment.PopulateOne(equipment, false, user, conn);
                // The folder is the configured UploadPart prefix, then the equipment name, then
                // six digits of year and month, so files group by device and month. The prefix
                // must end in a separator for the equipment name to become a subfolder.
                string path = Config.GetConfigValue("UploadPart", false) + equipment.Name + "/" + DateTime.Now.ToString("yyyyMM");
                if (!Directory.Exists(path)) { Directory.CreateDirectory(path); }
                EquipmentData ed = new EquipmentData()
                {
                    Name = fileName,
                    Path = path,
                    Equipment = equipment,
                    EquipmentDataStatus = EquipmentDataStatus.Draft
                };

                // Only a name and a folder are stored here; the extension and the Document are
                // added later in SendFile.
                ed.Insert(ed, "Created", conn, user);
                result = ed.Id;

            }
            catch (Exception ex)
            {
                result = 0;
                General.TraceWarn(ex.ToString());
                _logger.Error(ex);
                // Reporting through the API is optional, and a failure while reporting is only
                // traced, so it does not replace the original error.
                if (Config.GetConfigValue("SendExceptionsByAPI") == "1")
                {
                    HttpContext ctx = HttpContext.Current;
                    try
                    {
                        ExceptionManagement.HandleExceptionByAPI(ex, ctx);
                    }
                    catch (Exception apiEx)
                    {
                        General.TraceWarn(apiEx.ToString());
                    }
                }
            }
            finally
            {
                DataBase.CloseConnection();
            }
            return result;
        }

        public void SendFile(byte[] fileContent, long EquipmentDataId, string FileExt)
        {
            SqlConnection conn = DataBase.ConnectionFromContext();
            EquipmentData ed = new EquipmentData(EquipmentDataId);
            User user = new User(1);
            // PopulateOne runs outside the try, so a missing or unreadable record propagates
            // without logging or API reporting.
            ed.PopulateOne(ed, false, user, conn);
            // The New status is written only by the Update at the end; if the file write or the
            // Document insert fails, the stored record keeps its earlier status.
            ed.EquipmentDataStatus = EquipmentDataStatus.New;
            try
            {
                // The file name is the record's Name plus the caller's extension, and
                // ResolveInFolder checks that it stays inside the record's folder.
                File.WriteAllBytes(ResolveInFolder(ed.Path, ed.Name + "." + FileExt), fileContent);
                Document document = new Document()
                {
                    Name = ed.Name,
                    FileName = ed.Equipment.Name + "/" + Path.GetFileName(ed.Path) + "/" + ed.Name,
                    Ext = FileExt
                };
                document.Insert(document, "Created", conn, user);
                ed.Document = document;
                ed.Update(ed, LIB.AdvancedProperties.DisplayModeFlag.Full, "Updated", conn, user, null);

            }
            catch (Exception ex)
            {
                General.TraceWarn(ex.ToString());
                _logger.Error("File from Bytes: " + ex);
                if (Config.GetConfigValue("SendExceptionsByAPI") == "1")
                {
                    HttpContext ctx = HttpContext.Current;
                    try
                    {
                        ExceptionManagement.HandleExceptionByAPI(ex, ctx);
                    }
                    catch (Exception apiEx)
                    {
                        General.TraceWarn(apiEx.ToString());
                    }
                }
                // Unlike InitFileTransfer, this method rethrows failures, so the client sees them.
                throw ex;
            }
            finally
            {
                DataBase.CloseConnection();
            }
        }

        public void SetStatus(long EquipmentDataId)
        {
            SqlConnection conn = DataBase.ConnectionFromContext();
            User user = new User(1);

            EquipmentData ed = new EquipmentData(EquipmentDataId);
            try
            {
                ed.PopulateOne(ed, false, user, conn);
                // Overwrites whatever status the record had with TransferError, so a client can
                // flag a transfer it could not complete.
                ed.EquipmentDataStatus = EquipmentDataStatus.TransferError;
                ed.Update(ed, LIB.AdvancedProperties.DisplayModeFlag.Full, "Updated", conn, user, null);
            }
            catch (Exception ex)
            {
                General.TraceWarn(ex.ToString());
                _logger.Error("Set Status: " + ex);
                if (Config.GetConfigValue("SendExceptionsByAPI") == "1")
                {
                    HttpContext ctx = HttpContext.Current;
                    try
                    {
                        ExceptionManagement.HandleExceptionByAPI(ex, ctx);
                    }
                    catch (Exception apiEx)
                    {
                        General.TraceWarn(apiEx.ToString());
                    }
                }
                throw ex;
            }
            finally
            {
                DataBase.CloseConnection();
            }
        }

        public string Ping()
        {
            // Returns a constant without touching the database, so it only confirms that the
            // service answers.
            return "OK";
        }

        private static string ResolveInFolder(string folder, string fileName)
        {
            string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(root, fileName));
            // GetFullPath has already collapsed any .. segments, so a name like ..\x.txt resolves
            // into the parent folder and is rejected; the comparison ignores case.
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("File name must not leave the upload folder.", "fileName");
            }
            return full;
        }

        /// <summary>
        /// Returns the equipment's ConnectionInfo string and logs it at Info level first.
        /// </summary>
        public string GetConnector(long EquipmentId)
        {
            SqlConnection conn = DataBase.ConnectionFromContext();
            Equipment e = new Equipment(EquipmentId);
            try
            {
                e.PopulateOne(e, false, new User(1), conn);
                _logger.Info(e.ConnectionInfo);
                return e.ConnectionInfo;
            }
            catch (Exception ex)
            {
                General.TraceWarn(ex.ToString());
                _logger.Error("Set Status: " + ex);
                if (Config.GetConfigValue("SendExceptionsByAPI") == "1")
                {
                    HttpContext ctx = HttpContext.Current;
                    try
                    {
                        ExceptionManagement.HandleExceptionByAPI(ex, ctx);
                    }
                    catch (Exception apiEx)
                    {
                        General.TraceWarn(apiEx.ToString());
                    }
                }
                throw ex;
            }
            finally
            {
                DataBase.CloseConnection();
            }
        }
    }

    /// <summary>
    /// WCF contract that exposes each receiver method as an operation; the implementation parses
    /// the first InitFileTransfer parameter as a numeric equipment id.
    /// </summary>
    [ServiceContract]
    public interface ILabDocReceiver
    {
        [OperationContract]
        long InitFileTransfer(string filePath, string fileName);

        [OperationContract]
        void SendFile(byte[] fileContent, long EquipmentDataId, string FileExt);

        [OperationContract]
        string Ping();

        [OperationContract]
        void SetStatus(long EquipmentDataId);

        [OperationContract]
        string GetConnector(long EquipmentId);
    }
}
