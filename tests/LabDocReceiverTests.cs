/*
 * xUnit tests that run LabDocReceiver against a SQLite file, then check its return values, the
 * database and the uploads folder. xUnit makes a new instance for each test, so the constructor's
 * reset gives every test an empty store with one Equipment row, Analyzer, whose ConnectionInfo is
 * COM3.
 */
using LaboratoryDataReceiver;
using LIB.BusinessObjects;
using LIB.Tools.Utils;
using MedProjectLib.BusinessObjects;
using Mono.Data.Sqlite;
using System;
using System.IO;
using Xunit;

public class LabDocReceiverTests
{
    private LabDocReceiver receiver = new LabDocReceiver();
    /// <summary>
    /// Six digits, year then month, naming the upload subfolder expected for this run.
    /// </summary>
    private string month = DateTime.Now.ToString("yyyyMM");

    public LabDocReceiverTests()
    {
        File.Delete("LabDoc.db");
        if (Directory.Exists("uploads"))
        {
            Directory.Delete("uploads", true);
        }
        // The Equipment row is the first in a fresh table, and the tests address it as id 1.
        Sql(File.ReadAllText("../../../../stubs/schema.sql") + "INSERT INTO Equipment (Name, ConnectionInfo) VALUES ('Analyzer', 'COM3');");
    }

    private static void Sql(string text)
    {
        using (SqliteConnection conn = new SqliteConnection("Data Source=LabDoc.db"))
        {
            conn.Open();
            new SqliteCommand(text, conn).ExecuteNonQuery();
        }
    }

    private static EquipmentData Load(long id)
    {
        EquipmentData ed = new EquipmentData(id);
        // Reads back through PopulateOne on the thread's shared connection, then closes it so the
        // next call opens a new one.
        ed.PopulateOne(ed, false, new User(1), DataBase.ConnectionFromContext());
        DataBase.CloseConnection();
        return ed;
    }

    [Fact]
    public void PingAnswersOk()
    {
        Assert.Equal("OK", receiver.Ping());
    }

    [Fact]
    public void InitFileTransferRegistersDraftOfKnownDevice()
    {
        long id = receiver.InitFileTransfer("1", "r");
        Assert.True(Directory.Exists("uploads/Analyzer/" + month));
        Assert.Equal(EquipmentDataStatus.Draft, Load(id).EquipmentDataStatus);
        // An unknown device id gives 0 rather than throwing.
        Assert.Equal(0, receiver.InitFileTransfer("9", "r"));
    }

    [Fact]
    public void SendFileStoresBytesAndDocumentInsideUploadFolder()
    {
        long id = receiver.InitFileTransfer("1", "r");
        receiver.SendFile(new byte[] { 7 }, id, "pdf");
        Assert.Equal(new byte[] { 7 }, File.ReadAllBytes("uploads/Analyzer/" + month + "/r.pdf"));
        EquipmentData ed = Load(id);
        Assert.Equal(EquipmentDataStatus.New, ed.EquipmentDataStatus);
        // The Document keeps the file name as Name, the path under uploads without extension as
        // FileName, and the extension as Ext.
        Assert.Equal("r Analyzer/" + month + "/r pdf", ed.Document.Name + " " + ed.Document.FileName + " " + ed.Document.Ext);

        id = receiver.InitFileTransfer("1", "o");
        Directory.CreateDirectory("uploads/Analyzer/200001");
        // Pointing the stored Path at another month checks that SendFile writes to the folder
        // recorded at init, not to the current month's folder.
        Sql("UPDATE EquipmentData SET Path = 'uploads/Analyzer/200001'");
        receiver.SendFile(new byte[] { 7 }, id, "pdf");
        Assert.True(File.Exists("uploads/Analyzer/200001/o.pdf"));
        Assert.Equal("Analyzer/200001/o", Load(id).Document.FileName);

        id = receiver.InitFileTransfer("1", "../x");
        // A name containing ../ must be refused with ArgumentException and must leave no file
        // outside the device folder.
        Assert.Throws<ArgumentException>(() => receiver.SendFile(new byte[] { 7 }, id, "pdf"));
        Assert.False(File.Exists("uploads/Analyzer/x.pdf"));
    }

    [Fact]
    public void SetStatusMarksTransferError()
    {
        long id = receiver.InitFileTransfer("1", "r");
        receiver.SetStatus(id);
        Assert.Equal(EquipmentDataStatus.TransferError, Load(id).EquipmentDataStatus);
    }

    [Fact]
    public void GetConnectorGivesConnectionInfoOfKnownDevice()
    {
        Assert.Equal("COM3", receiver.GetConnector(1));
        Assert.ThrowsAny<Exception>(() => receiver.GetConnector(9));
    }
}
