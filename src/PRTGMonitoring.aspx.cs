/*
 * Serves a monitoring XML document with one result element per counter. User entries, session IDs,
 * error counts and open table/command pairs come from the shared in-memory collection; today's
 * error-log rows, named tags and search targets come from the SQLite database. Each source is read
 * in its own try block, so a failing source leaves its counters at zero instead of failing the
 * page. After revalidating, a status channel and an age channel are added from the first row of
 * the Validation table, with limits that let the monitor raise warnings and errors.
 */
using System;
using System.Xml;
using System.Linq;
using System.Data.Common;
using System.Web;

namespace CyvoVia
{
    public partial class PRTGMonitoring : System.Web.UI.Page
    {
        /// <summary>
        /// Response.End stops the page after the XML, so no page markup is appended.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            //save 
            Response.Clear();
            Response.CacheControl = "no-cache";
            Response.ContentType = "application/xml";
            Response.Cache.SetCacheability(HttpCacheability.NoCache);
            Response.Expires = -1;
            Response.Cache.SetAllowResponseInBrowserHistory(true);

            GetXmlToShow().Save(Response.Output);
            Response.End();
        }

        /// <summary>
        /// Every counter starts at zero and stays there when its source fails or returns nothing.
        /// </summary>
        private XmlDocument GetXmlToShow()
        {
            int currentsessions = 0;
            int currentErrors = 0;
            int currentSid = 0;
            int currenttac = 0;
            int currentErrorsToday = 0;
            int currentTAGs = 0;
            int currentServer = 0;
            try
            {
                //in colSVC stecken die aktuell zugeordneten SessionIDs - zählt man die, bekommt man die Anzahl der laufenden Sessions.
                //für alle Sessions zählt man die Errors, die wegen fehlender ACCESS verursacht wurde - zum finden kaputter Pfade
                //count open session
                lock (Global.colCustomSessionVariables)
                {
                    foreach (Global.ClsCustomSessionVariables sesvar in Global.colCustomSessionVariables)
                    {
                        // Each entry counts as one user whatever its number of sessions;
                        // currentSid sums the IDs, so two users with 1 and 3 IDs give 2 users and
                        // 4 sessions.
                        currentsessions = currentsessions + 1;
                        currentSid = currentSid + sesvar.SessionIDs.Count();
                        currentErrors = currentErrors + sesvar.ErrorCount;

                        currenttac = currenttac + sesvar.colTableAndCommand.Count();


                    }
                }
            }
            catch (Exception)
            {
                //nothing to do
            }
            try
            {
                using (var conn = DB.GetSQLiteConnection())
                {
                    conn.Open();
                    //in the LOG zählen, die vom Heute sind
                    using (System.Data.SQLite.SQLiteCommand cmd = new System.Data.SQLite.SQLiteCommand
                        ("SELECT COUNT(CreatedDate) AS MyCount FROM ErrorLog WHERE date(CreatedDate) = date('now', 'localtime')", conn))
                    {
                        // date('now', 'localtime') compares in server local time, so the daily
                        // count restarts at local midnight.
                        using (System.Data.SQLite.SQLiteDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // COUNT yields one row; if its value cannot be parsed, the counter
                                // becomes 0.
                                int.TryParse(reader["MyCount"].ToString(), out currentErrorsToday);
                            }
                        }
                    }
                    //wieviele TAGs sind aktiv?
                    //number of active TAGS
                    using (System.Data.SQLite.SQLiteCommand cmd = new System.Data.SQLite.SQLiteCommand
                        ("SELECT COUNT(Id) AS MyCount FROM NamedTags", conn))
                    {
                        using (System.Data.SQLite.SQLiteDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                int.TryParse(reader["MyCount"].ToString(), out currentTAGs);
                            }
                        }
                    }
                    //number of active SERVERS = shares?
                    using (System.Data.SQLite.SQLiteCommand cmd = new System.Data.SQLite.SQLiteCommand
                        ("SELECT COUNT(Id) AS MyCount FROM ServerShares", conn))
                    {
                        using (System.Data.SQLite.SQLiteDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                int.TryParse(reader["MyCount"].ToString(), out currentServer);
                            }
                        }
                    }
                    conn.Close();
                }
            }
            catch (Exception)
            {
                //nothing to do
            }

            //XML schreiben zurückgeben
            XmlDocument myXML = new XmlDocument();
            XmlElement RootPRTG = myXML.CreateElement("prtg");
            myXML.AppendChild(RootPRTG);

            // Each result pairs a channel name with its integer value, in the order appended here.
            XmlElement xmlefirst = myXML.CreateElement("result");
            RootPRTG.AppendChild(xmlefirst);
            XmlElement xmluser = myXML.CreateElement("channel");
            xmluser.InnerText = "Total users active";
            xmlefirst.AppendChild(xmluser);
            XmlElement xmluservalue = myXML.CreateElement("value");
            xmluservalue.InnerText = currentsessions.ToString();
            xmlefirst.AppendChild(xmluservalue);

            // Reports the number of open table/command pairs, not a database count.
            XmlElement xmlensecond = myXML.CreateElement("result");
            RootPRTG.AppendChild(xmlensecond);
            XmlElement xmltac = myXML.CreateElement("channel");
            xmltac.InnerText = "Total active keywords";
            xmlensecond.AppendChild(xmltac);
            XmlElement xmltacval = myXML.CreateElement("value");
            xmltacval.InnerText = currenttac.ToString();
            xmlensecond.AppendChild(xmltacval);



            // Reports the summed session IDs, so a user with several sessions counts once above
            // and several times here.
            XmlElement xmlethird = myXML.CreateElement("result");
            RootPRTG.AppendChild(xmlethird);
            XmlElement xmlsession = myXML.CreateElement("channel");
            xmlsession.InnerText = "Total sessions / results";
            xmlethird.AppendChild(xmlsession);
            XmlElement xmlsessionval = myXML.CreateElement("value");
            xmlsessionval.InnerText = currentSid.ToString();
            xmlethird.AppendChild(xmlsessionval);

            XmlElement xmlefourth = myXML.CreateElement("result");
            RootPRTG.AppendChild(xmlefourth);
            XmlElement xmlerr = myXML.CreateElement("channel");
            xmlerr.InnerText = "Total Errors for active users";
            xmlefourth.AppendChild(xmlerr);
            XmlElement xmlerrval = myXML.CreateElement("value");
            xmlerrval.InnerText = currentErrors.ToString();
            xmlefourth.AppendChild(xmlerrval);

            XmlElement xmlefifth = myXML.CreateElement("result");
            RootPRTG.AppendChild(xmlefifth);
            XmlElement xmlerrlogt = myXML.CreateElement("channel");
            xmlerrlogt.InnerText = "Total Errors in Log for today";
            xmlefifth.AppendChild(xmlerrlogt);
            XmlElement xmlerrvalt = myXML.CreateElement("value");
            xmlerrvalt.InnerText = currentErrorsToday.ToString();
            xmlefifth.AppendChild(xmlerrvalt);

            XmlElement xmlesixth = myXML.CreateElement("result");
            RootPRTG.AppendChild(xmlesixth);
            XmlElement xmltags = myXML.CreateElement("channel");
            xmltags.InnerText = "Total named TAGs";
            xmlesixth.AppendChild(xmltags);
            XmlElement xmltagsval = myXML.CreateElement("value");
            xmltagsval.InnerText = currentTAGs.ToString();
            xmlesixth.AppendChild(xmltagsval);

            XmlElement xmleseven = myXML.CreateElement("result");
            RootPRTG.AppendChild(xmleseven);
            XmlElement xmlsts = myXML.CreateElement("channel");
            xmlsts.InnerText = "Total search targets";
            xmleseven.AppendChild(xmlsts);
            XmlElement xmlstsval = myXML.CreateElement("value");
            xmlstsval.InnerText = currentServer.ToString();
            xmleseven.AppendChild(xmlstsval);
            //create output
            try
            {
                // Called before the read, so any update it writes to the Validation table is
                // included; if it throws, the catch at the end skips both validation channels.
                Validation.MonitoringReValidate();
                int errlvl = 0;
                string errmsg = string.Empty;
                int ErrAgeinMin = 0;
                using (var conn = DB.GetSQLiteConnection())
                {
                    conn.Open();
                    try
                    {                        
                        using (System.Data.SQLite.SQLiteCommand cmd = new System.Data.SQLite.SQLiteCommand
                                            (conn))
                        {
                            cmd.CommandText = "SELECT * FROM Validation";
                            using (System.Data.SQLite.SQLiteDataReader reader = cmd.ExecuteReader())
                            {
                                // The break limits the loop to the first row; with no rows, errlvl
                                // and the age stay 0.
                                while (reader.Read())
                                {
                                    int.TryParse(reader["Result"].ToString(), out errlvl);
                                    errmsg = reader["Details"].ToString();
                                    DateTime LastCheck = DateTime.Now;
                                    // If LastCheck cannot be parsed, TryParse sets it to
                                    // DateTime.MinValue, so the age becomes very large and exceeds
                                    // the age limit below.
                                    DateTime.TryParse(reader["LastCheck"].ToString(),out LastCheck);
                                    ErrAgeinMin = (int)DateTime.Now.Subtract(LastCheck).TotalMinutes;
                                    break;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // An unreadable validation counts as an error, not as a healthy run.
                        errlvl = (int)Validation.ValidationStatus.StatusType.error;
                        errmsg = ex.Message;
                    }
                    conn.Close();
                }
                

               //status
                XmlElement xmleight = myXML.CreateElement("result");
                RootPRTG.AppendChild(xmleight);
                XmlElement xmleighthc = myXML.CreateElement("channel");
                xmleighthc.InnerText = "Validation Status";
                xmleight.AppendChild(xmleighthc);
                XmlElement xmleightval = myXML.CreateElement("value");
                //if ok - always 0
                if (errlvl == 0)
                {
                    // A status of 0 (not validated) is sent as 1 so it does not alarm; 2 is above
                    // LimitMaxWarning 1 and 3 is above LimitMaxError 2.
                    xmleightval.InnerText = "1";
                }
                else
                {
                    xmleightval.InnerText = errlvl.ToString();
                }
                xmleight.AppendChild(xmleightval);
                XmlElement xmleightmode = myXML.CreateElement("LimitMode");
                xmleightmode.InnerText = "1";
                xmleight.AppendChild(xmleightmode);

                XmlElement xmleightminlt = myXML.CreateElement("LimitMinError");
                xmleightminlt.InnerText = "1";
                xmleight.AppendChild(xmleightminlt);

                XmlElement xmleightmaxlt = myXML.CreateElement("LimitMaxError");
                xmleightmaxlt.InnerText = "2";
                xmleight.AppendChild(xmleightmaxlt);
                //Prtg Portal - 2 = error - 1 warning - 0 green
                //Here:        3 = error - 2=warning - 1=ok, 0=not validated (shown as 1)
                XmlElement xmleightmaxwarn = myXML.CreateElement("LimitMaxWarning");
                xmleightmaxwarn.InnerText = "1";
                xmleight.AppendChild(xmleightmaxwarn);

                XmlElement xmleightwarnmsg = myXML.CreateElement("LimitWarningMsg");
                // The messages are filled only for levels above ok, so text appears only when a
                // limit is crossed; otherwise the elements stay empty.
                if (errlvl > (int)Validation.ValidationStatus.StatusType.ok)
                {
                    xmleightwarnmsg.InnerText = errmsg;
                }
                xmleight.AppendChild(xmleightwarnmsg);

                XmlElement xmleighterrmsg = myXML.CreateElement("LimitErrorMsg");
                if (errlvl > (int)Validation.ValidationStatus.StatusType.warning)
                {
                    xmleighterrmsg.InnerText = errmsg;
                }
                xmleight.AppendChild(xmleighterrmsg);
                //if Errlvl =1 = no rror name = text

                if (errlvl > (int)Validation.ValidationStatus.StatusType.ok)
                {
                    // The Text element is appended to the root, outside any result element.
                    XmlElement xmleightone = myXML.CreateElement("Text");
                    xmleightone.InnerText = errmsg;
                    RootPRTG.AppendChild(xmleightone);
                }

               
                //age
                XmlElement xmleh = myXML.CreateElement("result");
                RootPRTG.AppendChild(xmleh);
                XmlElement xmlehh = myXML.CreateElement("channel");
                xmlehh.InnerText = "Validation age (minutes)";
                xmleh.AppendChild(xmlehh);

                XmlElement xmlehhval = myXML.CreateElement("value");
               
                    xmlehhval.InnerText = ErrAgeinMin.ToString();
             
                xmleh.AppendChild(xmlehhval);

                XmlElement xmlehhmode = myXML.CreateElement("LimitMode");
                xmlehhmode.InnerText = "1";
                xmleh.AppendChild(xmlehhmode);

                // The age limit equals the configured interval in minutes; with 1440, an age above
                // one day without a check raises an error.
                int valint = 0;
                if (!int.TryParse(DB.GetConfigParameter("Monitoring", "Validation Interval"), out valint))
                {
                    //as in MonitoringReValidate, a missing or non-numeric setting means one day
                    valint = 60 * 24;
                }

                XmlElement xmlehhmaxlt = myXML.CreateElement("LimitMaxError");
                xmlehhmaxlt.InnerText = valint.ToString();
                xmleh.AppendChild(xmlehhmaxlt);
            }
            catch (Exception)
            {


            }
            // A failure in the validation part still returns the first seven channels, plus
            // whatever validation elements were appended before it.
            return myXML;
        }
    }
}
