/*
 * Stores the web application's settings, error log and share data in a SQLite file kept in the
 * site's App_Data folder. Every helper gets a fresh connection from GetSQLiteConnection, opens it,
 * runs its statements and disposes it, so no connection is shared between calls.
 * InitializeDatabase creates the tables and seeds default Config rows, and the pages call it
 * before they read settings through GetConfigParameter. ErrorHandler writes one ErrorLog row per
 * caught exception, clears older rows first, and also updates an error counter kept for the
 * current session.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Data;
using System.Data.SQLite;
using System.Reflection;
using System.Diagnostics;

namespace CyvoVia
{
    /// <summary>
    /// Holds only static members, so callers use it without creating an instance.
    /// </summary>
    public class DB
    {

        /// <summary>
        /// Builds the connection string from the request's physical application path, so it works
        /// only while HttpContext.Current is set (during a request). The returned connection is not
        /// opened, and the caller owns it and must dispose it.
        /// </summary>
        public static SQLiteConnection GetSQLiteConnection()
        {
            return new SQLiteConnection("Data Source=" + HttpContext.Current.Request.PhysicalApplicationPath + @"App_Data\sqlconfig.db" + ";Version=3;");
        }

        /// <summary>
        /// Safe to call on every page load: each CREATE uses IF NOT EXISTS and each seeded row is
        /// inserted only when the check before it finds nothing.
        /// </summary>
        public static void InitializeDatabase()
        {

            using (var conn = GetSQLiteConnection())
            {

                // Table ServerShares  
                conn.Open();
                new SQLiteCommand(@"CREATE TABLE IF NOT EXISTS ServerShares (Id INTEGER PRIMARY KEY, ServerName VARCHAR(255) NULL, ShareName VARCHAR(255) NULL, ClientPath VARCHAR(255) NULL, Tags VARCHAR(255) NULL)", conn).ExecuteNonQuery();


                // Table NamedTags
                new SQLiteCommand(@"CREATE TABLE IF NOT EXISTS NamedTags (Id INTEGER PRIMARY KEY, Tag VARCHAR(255) NULL, FriendlyName VARCHAR(255) NULL, Description VARCHAR(4096) NULL )", conn).ExecuteNonQuery();
                // Adds the ADGroupName column to a NamedTags table created without it; on later
                // runs the column already exists, SQLite throws, and the empty catch lets
                // initialization go on.
                try
                {
                    new SQLiteCommand(@"ALTER TABLE  NamedTags  ADD COLUMN ADGroupName VARCHAR(255) NULL", conn).ExecuteNonQuery();
                }
                catch (Exception)
                {
                }


                // Table Error-Log 
                new SQLiteCommand(@"CREATE TABLE IF NOT EXISTS ErrorLog (Id INTEGER PRIMARY KEY, CreatedDate DATETIME NULL, UserName VARCHAR(255) NULL, ErrorNr VARCHAR(255) NULL, MainClass VARCHAR(255) NULL, Procedure VARCHAR(255) NULL, Area VARCHAR(255) NULL, Message VARCHAR(8192) NULL, Source VARCHAR(8192) NULL, StackTrace VARCHAR(8192) NULL, Data VARCHAR(8192) NULL )", conn).ExecuteNonQuery();



                // Table General-Configuration
                new SQLiteCommand(@"CREATE TABLE IF NOT EXISTS Config (Id INTEGER PRIMARY KEY, Parameter VARCHAR(255) NULL, SubParameter VARCHAR(255) NULL, Value VARCHAR(4096) NULL, Description VARCHAR(4096) NULL )", conn).ExecuteNonQuery();

                // Seeds the first three Config rows only when the table has no rows at all, so
                // these defaults are written once, for a new database.
                using (SQLiteDataReader rdrConf = new SQLiteCommand(@"SELECT * FROM Config ", conn).ExecuteReader())
                {
                    if (!rdrConf.HasRows)
                    {
                        SQLiteCommand sqlCMD = new SQLiteCommand(@"INSERT INTO Config (Parameter, SubParameter, Value, Description) VALUES ( :Parameter , :SubParameter , :Value , :Description )", conn);

                        sqlCMD.Parameters.Add("Parameter", DbType.String).Value = "Application";
                        sqlCMD.Parameters.Add("SubParameter", DbType.String).Value = "Title";
                        sqlCMD.Parameters.Add("Value", DbType.String).Value = "IT Search";
                        sqlCMD.Parameters.Add("Description", DbType.String).Value = "Name/Title of the application";
                        sqlCMD.ExecuteNonQuery();


                        SQLiteCommand sqlCMD1 = new SQLiteCommand(@"INSERT INTO Config (Parameter, SubParameter, Value, Description) VALUES ( :Parameter , :SubParameter , :Value , :Description )", conn);

                        sqlCMD1.Parameters.Add("Parameter", DbType.String).Value = "Filename";
                        sqlCMD1.Parameters.Add("SubParameter", DbType.String).Value = "Prefix";
                        sqlCMD1.Parameters.Add("Value", DbType.String).Value = "ITSearchProvider";
                        sqlCMD1.Parameters.Add("Description", DbType.String).Value = "Prefix for the download files";
                        sqlCMD1.ExecuteNonQuery();


                        SQLiteCommand sqlCMD2 = new SQLiteCommand(@"INSERT INTO Config (Parameter, SubParameter, Value, Description) VALUES ( :Parameter , :SubParameter , :Value , :Description )", conn);

                        sqlCMD2.Parameters.Add("Parameter", DbType.String).Value = "Search Provider";
                        sqlCMD2.Parameters.Add("SubParameter", DbType.String).Value = "Prefix";
                        sqlCMD2.Parameters.Add("Value", DbType.String).Value = "IT Search - ";
                        sqlCMD2.Parameters.Add("Description", DbType.String).Value = "Prefix for the descripton of the Search Providers in Windows Explorer";
                        sqlCMD2.ExecuteNonQuery();

                    }
                }



                // Unlike the block above, this check and the next two look for one specific key,
                // so the row is added even to a Config table that already holds other settings.
                using (SQLiteDataReader rdrConf = new SQLiteCommand(@"SELECT * FROM Config WHERE Parameter = 'ErrorLog' AND SubParameter = 'ViewLimit'", conn).ExecuteReader())
                {
                    if (!rdrConf.HasRows)
                    {
                        SQLiteCommand sqlCMD = new SQLiteCommand(@"INSERT INTO Config (Parameter, SubParameter, Value, Description) VALUES ( :Parameter , :SubParameter , :Value , :Description )", conn);

                        sqlCMD.Parameters.Add("Parameter", DbType.String).Value = "ErrorLog";
                        sqlCMD.Parameters.Add("SubParameter", DbType.String).Value = "ViewLimit";
                        sqlCMD.Parameters.Add("Value", DbType.String).Value = "50";
                        sqlCMD.Parameters.Add("Description", DbType.String).Value = "Numeric value - top x records to show in ErrorLog (Default: 50)";
                        sqlCMD.ExecuteNonQuery();
                    }
                }

                using (SQLiteDataReader rdrConf = new SQLiteCommand(@"SELECT * FROM Config WHERE Parameter = 'Application' AND SubParameter = 'Version Link'", conn).ExecuteReader())
                {
                    if (!rdrConf.HasRows)
                    {
                        SQLiteCommand sqlCMD = new SQLiteCommand(@"INSERT INTO Config (Parameter, SubParameter, Value, Description) VALUES ( :Parameter , :SubParameter , :Value , :Description )", conn);

                        sqlCMD.Parameters.Add("Parameter", DbType.String).Value = "Application";
                        sqlCMD.Parameters.Add("SubParameter", DbType.String).Value = "Version Link";
                        sqlCMD.Parameters.Add("Value", DbType.String).Value = "https://www.product-home.example";
                        sqlCMD.Parameters.Add("Description", DbType.String).Value = "Target link for the version information on the bottom left of this page";
                        sqlCMD.ExecuteNonQuery();
                    }
                }

                using (SQLiteDataReader rdrConf = new SQLiteCommand(@"SELECT * FROM Config WHERE Parameter = 'Monitoring' AND SubParameter = 'Validation Interval'", conn).ExecuteReader())
                {
                    if (!rdrConf.HasRows)
                    {
                        SQLiteCommand sqlCMD = new SQLiteCommand(@"INSERT INTO Config (Parameter, SubParameter, Value, Description) VALUES ( :Parameter , :SubParameter , :Value , :Description )", conn);

                        sqlCMD.Parameters.Add("Parameter", DbType.String).Value = "Monitoring";
                        sqlCMD.Parameters.Add("SubParameter", DbType.String).Value = "Validation Interval";
                        // Stored as minutes: 60 * 24 * 1 = 1440, one day.
                        sqlCMD.Parameters.Add("Value", DbType.String).Value = (60 * 24 * 1).ToString();
                        sqlCMD.Parameters.Add("Description", DbType.String).Value = "Interval in minutes - this only applies if you use the PRTGMonitoring page";
                        sqlCMD.ExecuteNonQuery();
                    }
                }


                // Table Log for the Validation functions
                new SQLiteCommand(@"CREATE TABLE IF NOT EXISTS Validation (Id INTEGER PRIMARY KEY, LastCheck DATETIME NULL, Result INTEGER NULL, Details VARCHAR(4096) NULL)", conn).ExecuteNonQuery();


                conn.Close();
            }

        }


        /// <summary>
        /// Records an exception together with the user, the calling class and method, a free-text
        /// area and extra data; every failure inside is swallowed, so calling it never throws back
        /// into the caller.
        /// </summary>
        public static void ErrorHandler(Exception ex, string UserName, string Area, string myData)
        {

            try
            {
                string myUser = HttpContext.Current.User.Identity.Name.ToString();
                // A non-empty UserName overrides the identity name; a null UserName throws here
                // and the outer catch ends the call with nothing logged.
                if (UserName.Length > 0)
                {
                    myUser = UserName;
                }


                using (var conn = GetSQLiteConnection())
                {
                    conn.Open();


                    // Frame 1 of a new stack trace is the method that called ErrorHandler, so
                    // MainClass and Procedure name the code that caught the exception, not this
                    // method.
                    try
                    {

                        // For better Logging - possibility to save direct to the database
                        MethodBase method = new StackTrace().GetFrame(1).GetMethod();

                        Type myType = method.ReflectedType;

                        using (SQLiteCommand cmd = new SQLiteCommand(null, conn))
                        {

                            // Keeps only rows less than one whole day away from now: the CAST
                            // truncates the day difference, so an age of 0.7 days gives 0 and
                            // stays, while 1.2 days gives 1 and is deleted.
                            cmd.CommandText = @"DELETE FROM ErrorLog WHERE Cast((JulianDay('now') - JulianDay(createddate)) AS INTEGER) <> 0";
                            cmd.ExecuteNonQuery();


                            cmd.CommandText = @"INSERT INTO ErrorLog (CreatedDate,UserName,ErrorNr,MainClass,Procedure,Area,Message,Source,StackTrace,Data) VALUES ( :createddate , :username , :errornr , :mainclass , :procedure , :area , :message , :source , :stacktrace , :data )";

                            cmd.Parameters.Add("createddate", DbType.DateTime).Value = DateTime.Now;
                            // Each text value is cut to the size of its column; a null value (such
                            // as an exception without Source) throws in Cut, and the catch below
                            // then skips the insert.
                            cmd.Parameters.Add("username", DbType.String).Value = Cut(myUser, 255);
                            cmd.Parameters.Add("errornr", DbType.String).Value = ex.HResult.ToString();
                            cmd.Parameters.Add("mainclass", DbType.String).Value = myType.Namespace + "." + myType.Name;
                            cmd.Parameters.Add("procedure", DbType.String).Value = method.Name;
                            cmd.Parameters.Add("area", DbType.String).Value = Cut(Area, 255);
                            cmd.Parameters.Add("message", DbType.String).Value = Cut(ex.Message, 8192);
                            cmd.Parameters.Add("source", DbType.String).Value = Cut(ex.Source, 8192);
                            cmd.Parameters.Add("stacktrace", DbType.String).Value = Cut(ex.StackTrace, 8192);
                            cmd.Parameters.Add("data", DbType.String).Value = Cut(myData, 8192);

                            cmd.ExecuteNonQuery();
                        }
                    }
                    catch (Exception)
                    {
                    }
                    conn.Close();



                }
                // Counts errors for the current session; once the count passes 100 (the 101st
                // error) the session's entry is removed from Global.colCustomSessionVariables.
                try
                {
                    Global.GetMySessionVariables(HttpContext.Current.Session.SessionID).ErrorCount += 1;
                    if (Global.GetMySessionVariables(HttpContext.Current.Session.SessionID).ErrorCount > 100)
                    {
                        try
                        {
                            // The collection is locked before removal because requests from
                            // different sessions can change it at the same time.
                            lock (Global.colCustomSessionVariables)
                            {
                                Global.colCustomSessionVariables.Remove(Global.GetMySessionVariables(HttpContext.Current.Session.SessionID));
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            catch (Exception)
            {
            }
        }




    

        // Keeps a value within the length of its column.
        private static string Cut(string Value, int Length)
        {
            // Example: Cut("abcdef", 4) returns "abcd"; a value at or under the limit comes back
            // as it is.
            return Value.Length > Length ? Value.Substring(0, Length) : Value;
        }

        /// <summary>
        /// Returns the Value of the first row matching both keys, or an empty string when there is
        /// no such row (for example, before InitializeDatabase has seeded it).
        /// </summary>
        public static string GetConfigParameter(string Parameter, string SubParameter)
        {
            string varTemp = string.Empty;
            using (var conn = GetSQLiteConnection())
            {
                conn.Open();

                using (SQLiteCommand cmd = new SQLiteCommand(@"SELECT Value FROM Config WHERE Parameter = :Parameter AND SubParameter = :SubParameter", conn))
                {
                    cmd.Parameters.Add("Parameter", DbType.String).Value = Parameter;
                    cmd.Parameters.Add("SubParameter", DbType.String).Value = SubParameter;
                    using (SQLiteDataReader rdr = cmd.ExecuteReader())
                    {
                        // The break stops after the first row, so with duplicate keys the earliest
                        // row the query returns wins.
                        while (rdr.Read())
                        {
                            varTemp = rdr["value"].ToString();
                            break;
                        }
                    }
                }
                conn.Close();
            }
            return varTemp;
        }

        /// <summary>
        /// Runs the given SQL as written and collects the first column of each row, read with
        /// GetString, into a list; zero rows give an empty list.
        /// </summary>
        public static List<string> GetData(string SQL)
        {
            List<string> varTemp = new List<string>();
            using (var conn = GetSQLiteConnection())
            {
                conn.Open();

                using (var cmd = new SQLiteCommand(SQL, conn))
                using (var rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        varTemp.Add(rdr.GetString(0));
                    }
                }

                conn.Close();
            }
            return varTemp;
        }



        /// <summary>
        /// Fills a DataSet with the results of the given SQL as written, ready for data binding in
        /// the pages.
        /// </summary>
        public static DataSet GetDS(string SQL)
        {
            DataSet varTemp = new DataSet();
            using (var conn = GetSQLiteConnection())
            {
                conn.Open();

                new SQLiteDataAdapter(SQL, conn).Fill(varTemp);

                conn.Close();
            }
            return varTemp;
        }

    }
}
