/*
 * Checks each row of the SQLite ServerShares table: it flags empty server, share and client path
 * fields, rejects dotted server names, lists the share's top level over a UNC path, and asks
 * Windows Search how many entries it holds for that share. Validate builds an HTML report returned
 * to the caller and collects ValidationStatus findings along the way. WriteValidationResults then
 * replaces the Validation table's contents with one row holding the worst status and the joined
 * findings. MonitoringReValidate reads that row's LastCheck and runs Validate again only when the
 * configured interval has passed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Data.SQLite;
using System.Linq;
using System.Data.OleDb;

namespace CyvoVia {

    public class Validation {

        /// <summary>
        /// One finding; OnObject picks which fields WriteValidationResults prints for it, and Id is
        /// only filled for findings on ObjectType.Id.
        /// </summary>
        public class ValidationStatus {

            /// <summary>
            /// Higher values are worse, which the maximum taken in WriteValidationResults relies
            /// on.
            /// </summary>
            public enum StatusType {
                ok = 1,
                warning = 2,
                error = 3
            }
            public StatusType Status { get; set; }
            public string Server { get; set; }
            public string Share { get; set; }
            public string StatusInformation { get; set; }
            public enum ObjectType {
                Id = 0,
                Server = 1,
                Share = 2,
                ClientPath = 3,
                Index = 4,
                Generic = 5
            }
            public ObjectType OnObject { get; set; }
            public int Id { get; set; }
        }

        /// <summary>
        /// Keeps the highest Status as the result and joins the findings with " - "; e.g. a warning
        /// (2) and an error (3) give result 3 and details like "srv1 is FQDN - \\srv2\docs
        /// directory is empty". An empty list writes result 0 with empty details, and every failure
        /// is swallowed without being reported to the caller.
        /// </summary>
        public static void WriteValidationResults(List<ValidationStatus> colStatus) {
            try {
                int iResult = 0;
                string sDetails = string.Empty;
                foreach (ValidationStatus v in colStatus) {
                    if (iResult < (int)v.Status) {
                        iResult = (int)v.Status;
                    }
                    if (sDetails.Length > 0) {
                        sDetails += " - ";
                    }
                    // Share, ClientPath and Index findings are printed the same way as
                    // \\server\share, while Id and Generic findings print the numeric Id.
                    switch (v.OnObject) {
                        case ValidationStatus.ObjectType.Id:
                            sDetails += v.Id + " " + v.StatusInformation;
                            break;
                        case ValidationStatus.ObjectType.Server:
                            sDetails += v.Server + " " + v.StatusInformation;
                            break;
                        case ValidationStatus.ObjectType.Share:
                            sDetails += @"\\" + v.Server + @"\" + v.Share + " " + v.StatusInformation;
                            break;
                        case ValidationStatus.ObjectType.ClientPath:
                            sDetails += @"\\" + v.Server + @"\" + v.Share + " " + v.StatusInformation;
                            break;
                        case ValidationStatus.ObjectType.Index:
                            sDetails += @"\\" + v.Server + @"\" + v.Share + " " + v.StatusInformation;
                            break;
                        case ValidationStatus.ObjectType.Generic:
                            sDetails += v.Id + " " + v.StatusInformation;
                            break;
                    }
                }
                using (SQLiteConnection c = DB.GetSQLiteConnection()) {
                    c.Open();
                    try {
                        using (SQLiteCommand cmd = new SQLiteCommand("", c)) {
                            // Clearing the table first leaves the inserted row as the only one.
                            cmd.CommandText = "DELETE FROM Validation";
                            cmd.ExecuteNonQuery();
                            cmd.CommandText = "INSERT INTO Validation (LastCheck,Result,Details) VALUES ( :lastcheck , :result , :details )";
                            // The parameter names match the :lastcheck, :result and :details
                            // placeholders in the INSERT.
                            cmd.Parameters.Add("lastcheck", System.Data.DbType.DateTime).Value = System.DateTime.Now;
                            cmd.Parameters.Add("result", System.Data.DbType.Int32).Value = iResult;
                            cmd.Parameters.Add("details", System.Data.DbType.String).Value = sDetails;
                            cmd.ExecuteNonQuery();
                        }
                    } catch (Exception) { }
                    c.Close();
                }
            } catch (Exception) { }
        }

        /// <summary>
        /// ReValidate starts true, so an empty Validation table triggers a run, and a row whose
        /// LastCheck plus the interval is still in the future suppresses it. With LastCheck at
        /// 08:00 and the 1440-minute default, nothing runs until 08:00 the next day. The HTML
        /// report from Validate is discarded here; only the stored result changes.
        /// </summary>
        public static void MonitoringReValidate() {
            try {
                bool ReValidate = true;
                using (SQLiteConnection c = DB.GetSQLiteConnection()) {
                    c.Open();
                    try {
                        using (SQLiteCommand cmd = new SQLiteCommand("", c)) {
                            cmd.CommandText = "SELECT LastCheck FROM Validation";
                            using (SQLiteDataReader r = cmd.ExecuteReader()) {
                                while (r.Read()) {
                                    DateTime LastCheck = DateTime.Now;
                                    // A failed TryParse sets LastCheck to DateTime.MinValue and
                                    // overrides the Now it was given, so an unreadable LastCheck
                                    // forces a new run.
                                    DateTime.TryParse(r["LastCheck"].ToString(), out LastCheck);
                                    int Interval;
                                    // A missing or non-numeric setting falls back to the 1440-minute
                                    // (one day) default.
                                    if (!int.TryParse(DB.GetConfigParameter("Monitoring", "Validation Interval"), out Interval)) {
                                        Interval = 60 * 24;
                                    }
                                    if (LastCheck.AddMinutes(Interval) > DateTime.Now) {
                                        ReValidate = false;
                                    }
                                }
                            }
                        }
                    } catch (Exception) { }
                    c.Close();
                }
                if (ReValidate == true) {
                    Validate();
                }
            } catch (Exception) { }
        }

        /// <summary>
        /// Unlike the two methods above this one has no outer catch, so a failure to open or read
        /// the database reaches the caller and the findings are not written.
        /// </summary>
        public static string Validate() {
            string Result = string.Empty;

            List<ValidationStatus> colValidationStatus = new List<ValidationStatus>();
            ValidationColors vc = new ValidationColors();

            Result += WriteValidationLine("", "validation started...", vc.Information());
            Result += "<hr />";
            using (SQLiteConnection c = DB.GetSQLiteConnection()) {
                c.Open();
                // The ordering sets the order of the report blocks and of the joined details.
                using (SQLiteCommand cmd = new SQLiteCommand("SELECT * FROM ServerShares ORDER BY ServerName, ShareName", c)) {
                    using (SQLiteDataReader r = cmd.ExecuteReader()) {

                        while (r.Read()) {

                            Result += WriteValidationLine(r["Id"].ToString(), "working on <strong>\\\\" + r["ServerName"].ToString() + "\\" + r["ShareName"].ToString() + "</strong> ...", vc.Information());


                            // The three empty-field checks run independently, so one row can yield
                            // several findings, and all three lines are shown in red even though
                            // the findings are warnings.
                            if (r["ServerName"].ToString().Length <= 0) {
                                Result += WriteValidationLine(r["Id"].ToString(), "...server field is empty", vc.Error());
                                // SQLite hands the INTEGER PRIMARY KEY back as Int64, so it is
                                // converted rather than cast.
                                colValidationStatus.Add(new ValidationStatus() {
                                    Status = ValidationStatus.StatusType.warning,
                                    StatusInformation = "server name not set",
                                    Server = r["ServerName"].ToString(),
                                    Share = r["ShareName"].ToString(),
                                    OnObject = ValidationStatus.ObjectType.Id,
                                    Id = Convert.ToInt32(r["Id"])
                                });
                            }

                            // Filed under ObjectType.Server, so the details print the server name
                            // followed by "share name not set".
                            if (r["ShareName"].ToString().Length <= 0) {
                                Result += WriteValidationLine(r["Id"].ToString(), "...share field is empty", vc.Error());
                                colValidationStatus.Add(new ValidationStatus() {
                                    Status = ValidationStatus.StatusType.warning,
                                    StatusInformation = "share name not set",
                                    Server = r["ServerName"].ToString(),
                                    Share = r["ShareName"].ToString(),
                                    OnObject = ValidationStatus.ObjectType.Server
                                });
                            }

                            if (r["ClientPath"].ToString().Length <= 0) {
                                Result += WriteValidationLine(r["Id"].ToString(), "...client path field is empty", vc.Error());
                                colValidationStatus.Add(new ValidationStatus() {
                                    Status = ValidationStatus.StatusType.warning,
                                    StatusInformation = "client path not set",
                                    Server = r["ServerName"].ToString(),
                                    Share = r["ShareName"].ToString(),
                                    OnObject = ValidationStatus.ObjectType.Share
                                });
                            }


                            // A row with an empty server or share is not probed.
                            if (r["ServerName"].ToString().Length > 0 && r["ShareName"].ToString().Length > 0) {

                                if (r["ServerName"].ToString().Contains(".")) {
                                    Result += WriteValidationLine(r["Id"].ToString(), "...error: server name seems to be a FQDN instead of a simple host name - do NOT include the domain suffix!", vc.Error());
                                    colValidationStatus.Add(new ValidationStatus() {
                                        Status = ValidationStatus.StatusType.error,
                                        StatusInformation = "is FQDN",
                                        Server = r["ServerName"].ToString(),
                                        Share = r["ShareName"].ToString(),
                                        OnObject = ValidationStatus.ObjectType.Server
                                    });
                                } else {

                                    int iCount = 0;

                                    Result += WriteValidationLine(r["Id"].ToString(), "...attempting to connect to share...", vc.Information());

                                    try {
                                        // The share name is lowercased before "%username%" is
                                        // removed, which makes the match case-insensitive; e.g.
                                        // "Home\%USERNAME%" on srv1 gives \\srv1\home\.
                                        DirectoryInfo dInfo = new DirectoryInfo(
                                        @"\\" +
                                        r["ServerName"].ToString() + @"\" +
                                        r["ShareName"].ToString().ToLower().Replace("%username%", ""));

                                        // Only the first level is counted; the directories and
                                        // files are listed again for the message below.
                                        iCount = dInfo.GetDirectories().Count() + dInfo.GetFiles().Count();

                                        if (iCount > 0) {

                                            Result += WriteValidationLine(r["Id"].ToString(), "......discovered first level directories: " + dInfo.GetDirectories().Count().ToString() + " and files: " + dInfo.GetFiles().Count().ToString(), vc.Ok());

                                        } else if (dInfo.GetDirectories().Count() <= 0 && dInfo.GetFiles().Count() <= 0) {

                                            Result += WriteValidationLine(r["Id"].ToString(), "......discovered first level directories: " + dInfo.GetDirectories().Count().ToString() + " and files: " + dInfo.GetFiles().Count().ToString(), vc.Warning());
                                            colValidationStatus.Add(new ValidationStatus() {
                                                Status = ValidationStatus.StatusType.warning,
                                                StatusInformation = "directory is empty",
                                                Server = r["ServerName"].ToString(),
                                                Share = r["ShareName"].ToString(),
                                                OnObject = ValidationStatus.ObjectType.Share
                                            });
                                        }
                                    } catch (Exception e) {
                                        Result += WriteValidationLine(r["Id"].ToString(), "......error: " + e.Message, vc.Error());
                                        colValidationStatus.Add(new ValidationStatus() {
                                            Status = ValidationStatus.StatusType.error,
                                            StatusInformation = "connection issue",
                                            Server = r["ServerName"].ToString(),
                                            Share = r["ShareName"].ToString(),
                                            OnObject = ValidationStatus.ObjectType.Share
                                        });
                                    }

                                    Result += WriteValidationLine(r["Id"].ToString(), "...connection attempt to share finished...", vc.Information());

                                    Result += WriteValidationLine(r["Id"].ToString(), "...attempting to connect to Search Index...", vc.Information());

                                    // The index is only queried for a share that showed at least
                                    // one entry.
                                    if (iCount > 0) {

                                        try {

                                            using OleDbConnection oCon = new OleDbConnection(@"Provider=Search.CollatorDSO;Extended Properties='Application=Windows'");
                                            oCon.Open();

                                            string sysindexScope = @"file://" + r["ServerName"].ToString() + "/" + r["ShareName"].ToString().ToLower().Replace("'", "''").Replace(@"\", @"/").Replace("%username%", "");
                                            using OleDbCommand oComm = new OleDbCommand("GROUP ON System.AcquisitionID [0] AGGREGATE COUNT() as 'Total' OVER (SELECT System.AcquisitionID FROM " + r["ServerName"].ToString().Replace("'", "''") + ".SYSTEMINDEX WHERE Scope = '" + sysindexScope + "/')", oCon);
                                            using OleDbDataReader oReader = oComm.ExecuteReader();


                                            // The first row's return value is not checked, so no
                                            // rows means the column read throws and the index is
                                            // reported as not accessible; the using declarations
                                            // close the reader, command and connection either way.
                                            oReader.Read();

                                            // Reports the value at column ordinal 2 of the first
                                            // row as the count of known entries.
                                            Result += WriteValidationLine(r["Id"].ToString(), "......known index entries: " + oReader[2], vc.Ok());

                                            try {
                                                oReader.Close();
                                                oComm.Dispose();
                                                oCon.Close();
                                                oCon.Dispose();
                                            } catch (Exception) { }

                                        } catch (Exception e) {
                                            Result += WriteValidationLine(r["Id"].ToString(), "......error: " + e.Message, vc.Error());
                                            colValidationStatus.Add(new ValidationStatus() {
                                                Status = ValidationStatus.StatusType.error,
                                                StatusInformation = "index not accessible",
                                                Server = r["ServerName"].ToString(),
                                                Share = r["ShareName"].ToString(),
                                                OnObject = ValidationStatus.ObjectType.Index
                                            });
                                        }
                                    } else {
                                        // Reached when the share was empty or could not be opened.
                                        Result += WriteValidationLine(r["Id"].ToString(), "......aborted - no known files and directories found", vc.Warning());
                                    }

                                    Result += WriteValidationLine(r["Id"].ToString(), "...connection attempt to Search Index finished...", vc.Information());
                                }
                            }

                            Result += WriteValidationLine(r["Id"].ToString(), "done working on \\\\" + r["ServerName"].ToString() + "\\" + r["ShareName"].ToString() + " ...", vc.Information());
                            Result += "<hr />";
                        }
                    }
                }
                c.Close();
            }
            // The reader and connection are already closed here, and WriteValidationResults opens
            // its own connection to store the findings.
            Result += WriteValidationLine("", "validation finished...", vc.Information());

            WriteValidationResults(colValidationStatus);

            return Result;
        }

        /// <summary>
        /// The color argument is an opening span tag from ValidationColors, closed here; e.g. ("7",
        /// "...server field is empty", Error()) gives "&lt;span style='color: Red'&gt;7: ...server
        /// field is empty&lt;/span&gt;&lt;br /&gt;", and an empty pretext drops the "7: " part.
        /// </summary>
        protected static string WriteValidationLine(string pretext, string text, string color) {
            if (pretext.Length > 0) {
                return color + pretext + ": " + text + "</span><br />";
            } else {
                return color + text + "</span><br />";
            }
        }

        /// <summary>
        /// Each method returns the opening span for a report line: plain for information, red, blue
        /// or orange for error, ok and warning.
        /// </summary>
        public class ValidationColors {
            public string Information() {
                return "<span>";
            }
            public string Error() {
                return "<span style='color: Red'>";
            }
            public string Ok() {
                return "<span style='color: Blue'>";
            }
            public string Warning() {
                return "<span style='color: Orange'>";
            }
        }
    }
}
