/*
 * Decides whether a Windows identity may read a path by reading the access rules of the file, or
 * of the path as a directory when it is not an existing file, and testing the identity's role
 * membership against each rule. Per-session state reached through
 * Global.GetMySessionVariables(SessionID) is read and written along the way: known bad paths, and
 * allow rules already found to match or not match. A denied path is recorded as bad, so later
 * calls for it in the same session return false without reading the ACL again.
 */
using System;
using System.Security.AccessControl;
using System.Security.Principal;
using System.IO;

namespace CyvoVia {

    public class SearchChecks {

        /// <summary>
        /// Asks the session's record for this request whether Pth is already among its search
        /// results; nothing here touches the file system.
        /// </summary>
        public bool AlreadyInOutput(string Pth,string SessionID,System.Web.HttpRequest req) {
                    return Global.GetMySessionVariables(SessionID).GetThisRequest(req).IsInSearchResult(Pth);
        }

        /// <summary>
        /// IsGodMode returns true with no lookups; every other path starts at false and is only set
        /// true by a matching allow rule, and any exception leaves it false.
        /// </summary>
        public bool HasReadAccess(bool IsGodMode, WindowsIdentity ident, string Pth,string SessionID) {

            bool Result = false;
            try {

            if (IsGodMode) {

                Result = true;

            } else {

                // A path already recorded as bad is refused at once, with no ACL read and nothing
                // added to the session.
                if (Global.GetMySessionVariables(SessionID).KnownBadPath(Pth) == false) {

                    try {
                    
                        string sPath = string.Empty;
                        // TreatAsDir turns false only when Pth is an existing file whose parent
                        // directory is known bad; then no rules are weighed and no bad path is
                        // added.
                        bool TreatAsDir = true;
                        AuthorizationRuleCollection colRules = new AuthorizationRuleCollection();
                        try {                         

                            FileInfo fInfo = new System.IO.FileInfo(Pth);
                        
                            if (fInfo.Exists) {
                                // For an existing file sPath holds its directory, so the directory
                                // branch below is skipped and a refusal records the parent, e.g.
                                // C:\a\b.txt records C:\a.
                                sPath = fInfo.DirectoryName; 
                                if (Global.GetMySessionVariables(SessionID).KnownBadPath(sPath) == false) {
                                    FileSecurity sFS = fInfo.GetAccessControl(AccessControlSections.Access);
                                    colRules = sFS.GetAccessRules(true, true, typeof(NTAccount));
                                } else {
                                    TreatAsDir = false;
                                }
                            }                                
 
                        } catch (Exception) {
                            // assume file is dir
                        }
                        if (TreatAsDir == true) {
                            // Reached when Pth is not an existing file, or when reading it as a
                            // file threw before sPath was set.
                            if (String.IsNullOrEmpty(sPath)) {
                                try {
                                    DirectoryInfo dInfo = new System.IO.DirectoryInfo(Pth);
                                    // sPath is set before GetAccessControl, so a missing directory
                                    // still gets recorded as bad once no rules are found.
                                    sPath = Pth;
                                    DirectorySecurity dSec = dInfo.GetAccessControl(AccessControlSections.Access);
                                    colRules = dSec.GetAccessRules(true, true, typeof(NTAccount));
                                } catch (Exception) { }
                            }

                            // An empty rule collection leaves Result false.
                            if (colRules.Count > 0) {
                                try {
                                    foreach (FileSystemAccessRule wRule in colRules) {
                                        // Rules are weighed in ACL order: a deny entry with ReadData
                                        // for the caller or one of its groups refuses access.
                                        if (wRule.AccessControlType == AccessControlType.Deny) {
                                            // An exception from IsInRole here is caught by the
                                            // outer catch below, which logs "inner rules" and
                                            // leaves Result false.
                                            if ((wRule.FileSystemRights & FileSystemRights.ReadData) > 0 && new WindowsPrincipal(ident).IsInRole(wRule.IdentityReference.Value)) {
                                                break;
                                            }
                                            continue;
                                        }
                                        // An allow rule already matched this session grants access.
                                        if (Global.GetMySessionVariables(SessionID).KnownGoodAuthRule(wRule)) {
                                            Result = true;
                                            break;
                                        }
                                        // Allow rules already known not to match this session's
                                        // identity are skipped without another role test.
                                        if (Global.GetMySessionVariables(SessionID).KnownBadAuthRule(wRule) == false) {
                                            // Only allow entries that include ReadData can grant
                                            // access.
                                            if (wRule.AccessControlType != AccessControlType.Deny) 
                                            {
                                                if ((wRule.FileSystemRights & FileSystemRights.ReadData) > 0) {

                                                    try {
                                                        // The outcome of each role test is cached per
                                                        // session, so the same rule on another path is
                                                        // decided from the cache.
                                                        if (new WindowsPrincipal(ident).IsInRole(wRule.IdentityReference.Value) == true) {
                                                            Result = true;
                                                            Global.GetMySessionVariables(SessionID).AddGoodAuthRule(wRule);
                                                            break;
                                                        } else {
                                                            Global.GetMySessionVariables(SessionID).AddBadAuthRule(wRule);
                                                        }
                                                    } catch (Exception e) {
                                                        // A rule whose identity cannot be tested is logged
                                                        // and then treated as not matching.
                                                        DB.ErrorHandler(e, "", "FSA rules", Pth + " - " + wRule.IdentityReference.Value);
                                                        Global.GetMySessionVariables(SessionID).AddBadAuthRule(wRule);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                } catch (Exception e) {
                                    DB.ErrorHandler(e, "", "inner rules", Pth);
                                }
                            }
                        }
                        // A refusal by a deny entry, by no matching allow entry or by an error is
                        // cached alike, so later calls for the same path return false at the check
                        // above.
                        if (Result == false) {
                            if (TreatAsDir == true) {
                                Global.GetMySessionVariables(SessionID).AddBadPath(sPath);
                            }
                        }

                    } catch (Exception e) {
                        Result = false;
                        DB.ErrorHandler(e, "", "outer rules", Pth);
                    }
                }
            }

           } catch (Exception e) {
                DB.ErrorHandler(e, "", "main", Pth);
                Result = false;
            }
            
            return Result;        
        }
    } 
}
