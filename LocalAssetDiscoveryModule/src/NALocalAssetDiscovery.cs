/*
 * Runs local asset discovery for an agent module and turns each scan into a DTOResponse for
 * submission. Execute picks a full scan, a first or later quick scan, a small scan or an apps scan
 * from the request's job id and properties. A full scan also probes the local machine over SNMP
 * and merges the chosen SNMP tables into the scan's CIM data before PrepareResponse wraps it. A
 * separate path, started by the MSPA change event wired in the constructor, runs an MSPA scan and
 * hands the result to the DataSender queue instead of returning it. Every non-full result, MSPA
 * included, passes through PrepareResponse's non-full branch, which keeps the last
 * lastloggedinuser table in a static Hashtable shared by every instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using dradaria.agent.framework;
using dradaria.agent.framework.AssetDiscovery;
using dradaria.agent.framework.localAssetScanner;
using dradaria.agent.framework.rpc;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;
using dradaria.agent.module.asset;
using dradaria.agent.probe;

namespace dradaria.agent.module.LocalAssetDiscoveryModule
{
    public class NALocalAssetDiscovery : NBaseModule
    {
        /// <summary>
        /// Marker key added to the task parameter table after the first quick scan with job id 0.
        /// Its presence switches DoSimpleScan to its non-first mode and lets Execute drop a
        /// response when the scanner clears bDoFirstScanResults.
        /// </summary>
        const string FIRST_SCAN_KEY = "FirstScan";
        /// <summary>
        /// Read in two forms: Execute only tests whether the task parameter table contains it,
        /// while ScanSNMP reads it from the property table as a string and runs it through
        /// bool.Parse.
        /// </summary>
        const string SNMP_ENABLED_KEY = "SNMPEnabled";

        /// <summary>
        /// Key in the property table whose value is a comma-separated list of CIM table names;
        /// during a full scan only SNMP tables named in it are merged into the WMI result.
        /// </summary>
        public static readonly String SNMP_TABLES_TO_SUBMIT_DATA = "SNMP_Asset_Info_List";

        SnmpProperties snmpCfg = new SnmpProperties();

        /// <summary>
        /// Static, so shared by every instance and by both the Execute and MSPA paths. It holds the
        /// most recent lastloggedinuser table under that same key, and may hold a null value when a
        /// scan had no such table.
        /// </summary>
        static Hashtable m_latestResult = new Hashtable();

        public NALocalAssetDiscovery()
        {
            // Each constructed instance adds its own handler, so every instance runs ExecuteMSPA
            // when the event is raised.
            MSPAEvent.Changed += this.UpdateMSPAAsset;
            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("NALocalAssetDiscovery ctor");
            }
            moduleName = "NALocalAssetDiscovery.dll";

        }

        /// <summary>
        /// Sender and arguments are ignored, as is the bool from ExecuteMSPA, so an MSPA failure
        /// shows only in the log.
        /// </summary>
        private void UpdateMSPAAsset(object sender, EventArgs e)
        {
            ExecuteMSPA();
        }

        /// <summary>
        /// Returns true only when the scanner produced an asset and a response was built and
        /// queued; the response goes to the DataSender queue with job id -1 rather than back to a
        /// caller.
        /// </summary>
        public bool ExecuteMSPA()
        {
            if (Logger.IsInfoEnabled)
            {
                Logger.Info("ExecuteMSPA started");
            }

            String ErrorMessage = "";

            DTOResponse dtoResponse = null;
            NALocalAssetScanner scanner = NALocalAssetScanner.Instance;
            // A null return means there is nothing to submit; ErrorMessage is filled by reference
            // and carried into the response.
            T_AssetData asset = scanner.MSPAScan(null, ref ErrorMessage);
            if (null == asset)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error("ExecuteMSPA completed. No MSPA assets to submit, because they are not exist or changed.");
                }
                return false;
            }

            // Passing false for the full-scan flag sends MSPA results through PrepareResponse's
            // lastloggedinuser bookkeeping, so this call updates the static table that later quick
            // scans compare against.
            PrepareResponse(-1, asset, false, out dtoResponse, ErrorMessage, Keys.SCHEDULER_RUN_ONCE);

            if (null == dtoResponse)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error("ExecuteMSPA completed with error. DTO response was not created.");
                }
                return false;
            }

            DataSender.getInstance().EnqueueForSubmit(dtoResponse, -1);

            if (Logger.IsInfoEnabled)
            {
                Logger.Info("ExecuteMSPA completed successfully");
            }

            return true;
        }

        /// <summary>
        /// Errors raised inside the scan block come back as a response with an empty asset array
        /// and the exception message. Errors outside it are logged as fatal and yield the prepared
        /// response or an empty DTOResponse. A null return comes from a non-full scan that produced
        /// no asset, or from the bDoFirstScanResults check at the end.
        /// </summary>
        public override DTOResponse Execute(DTORequest taskParameters)
        {
            DTOResponse DtoResponse = null;

            try
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("NALocalAssetDiscovery Execute start");
                }
                int jobId = 0;
                bool IsFullScan = true;
                T_AssetData asset = null;
                NALocalAssetScanner scanner = NALocalAssetScanner.Instance;
                Hashtable TaskParameters = taskParameters.getTaskParameter();
                Hashtable properties = (Hashtable)TaskParameters[Keys.ASSET_DISCO_PROPERTY];

                string ErrorMessage = null;
                bool bDoFirstScanResults = true;
                String scheduleType = taskParameters.GetSchdulerType();

                String snmpTablesToSubmitData = string.Empty;

                if (null != TaskParameters)
                {
                    if (TaskParameters.Contains(Keys.ASSET_DISCO_JOBID))
                    {
                        // Unboxing cast: the stored value must be a boxed int, otherwise the
                        // InvalidCastException reaches the outer catch.
                        jobId = (int)TaskParameters[Keys.ASSET_DISCO_JOBID];
                    }
                }

                if (null != properties && properties.Contains(Keys.LOCAL_ASSET_SCAN_TYPE))
                {
                    // The scan-type property is a boxed bool: true selects the full scan, false
                    // the quick scans below.
                    IsFullScan = (bool)properties[Keys.LOCAL_ASSET_SCAN_TYPE];
                }

                if (null != properties && properties.Contains(SNMP_TABLES_TO_SUBMIT_DATA))
                {
                    snmpTablesToSubmitData = (string)properties[SNMP_TABLES_TO_SUBMIT_DATA];
                }

                try
                {
                    if (IsFullScan)
                    {
                        // SNMP runs before the full WMI scan. ScanSNMP returns an empty array
                        // rather than null when SNMP is disabled or fails, and the merge below
                        // then changes nothing because it needs at least one element.
                        T_AssetData[] snmpAsset = ScanSNMP(taskParameters);

                        //Turn off patch signal Flags to get data for patching from the current full scan
                        DiscoveryConfig.Instance.TurnoffPatchSynFlags();
                        asset = scanner.DoFullScan(taskParameters, ref ErrorMessage);
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.Debug("NALocalAssetDiscovery Execute Full Scan");
                        }

                        if (null != snmpAsset && !string.IsNullOrEmpty(snmpTablesToSubmitData))
                        {
                            // Merges in place: named SNMP tables replace same-named tables in the
                            // full-scan result or are appended to it, before PrepareResponse wraps
                            // the asset.
                            AddSNMPTablesForSubmission(asset, snmpAsset, snmpTablesToSubmitData);
                        }
                    }
                    else
                    {
                        //In case if the assetDisco is executed for the first time after installation, we need to collect the full data set and then try to submit it.
                        //In case if the first scan result were not submitted (Submit fails because of network outage), we will submit only lastloggedin machine user.
                        //If not add started key with empty value 
                        if (jobId == 0)
                        {
                            // The marker is added to the Hashtable returned by getTaskParameter,
                            // so it persists only for runs that see that same table.
                            if (!TaskParameters.ContainsKey(FIRST_SCAN_KEY))
                            {
                                asset = scanner.DoSimpleScan(taskParameters, ref bDoFirstScanResults, true);
                                bDoFirstScanResults = true;
                                TaskParameters.Add(FIRST_SCAN_KEY, string.Empty);
                            }
                            else
                            {
                                asset = scanner.DoSimpleScan(taskParameters, ref bDoFirstScanResults, false);
                            }
                            // At this point, we definitely know this is not a full scan.
                            // so we need to run SNMP if appropriate.
                            if (TaskParameters.ContainsKey(SNMP_ENABLED_KEY))
                            {
                                if (Logger.IsDebugEnabled)
                                {
                                    Logger.Debug("NALocalAssetDiscovery SNMPEnabled. Check and submit successful SNMP profile if found");
                                }
                                // Only the key's presence is tested here, not its value, unlike
                                // ScanSNMP, which parses the value from the property table.
                                scanner.CheckSubmitSNMPProfile(taskParameters);
                            }
                            else
                            {

                                if (Logger.IsDebugEnabled)
                                {
                                    Logger.Debug("NALocalAssetDiscovery not SNMPEnabled. ");
                                }
                            }
                        }
                        else
                        {
                            // A non-zero job id equal to the SmallScan scheduler value runs the
                            // small scan; any other non-zero id runs the apps scan. Neither path
                            // touches the first-scan marker or the SNMP check.
                            if (jobId == (int)NAAssetMgr.SCHEDULERINFO.SmallScan)
                                asset = scanner.SmallScan(ref ErrorMessage);
                            else
                                asset = scanner.AppsScan(taskParameters, ref ErrorMessage);
                        }
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.Debug("NALocalAssetDiscovery Execute Simple Scan. From: " + taskParameters.getSufStr());
                        }
                    }
                    
                    // Only a full scan treats a null asset as an error; a quick scan with no asset
                    // reaches PrepareResponse, which gives a null response.
                    if (IsFullScan && null == asset)
                    {
                        ErrorMessage = "No asset discovery results";
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("NALocalAssetDiscovery. {0}. Probably WMI and/or SNMP are discabled", ErrorMessage);
                        }
                        throw new Exception(ErrorMessage);
                    }

                    PrepareResponse(jobId, asset, IsFullScan, out DtoResponse, ErrorMessage, scheduleType);
                }
                catch (Exception ex)
                {
                    // The error response holds an empty asset array and the exception's message;
                    // bDoFirstScanResults is not consulted on this path.
                    return new DTOResponse(new T_AssetData[0], jobId, true, ex.Message);
                }
                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("NALocalAssetDiscovery Execute end");
                }
                // A null response is returned only when a later quick scan (FIRST_SCAN_KEY already
                // present) cleared bDoFirstScanResults; the first quick scan forces the flag back
                // to true, so its results are always returned.
                if (!bDoFirstScanResults && TaskParameters.ContainsKey(FIRST_SCAN_KEY))
                {
                    return null;
                }
                return DtoResponse;

            }
            catch (Exception ex1)
            {
                if (Logger.IsFatalEnabled)
                {
                    Logger.Fatal("NALocalAssetDiscovery Exception", ex1);
                }
                // Exceptions reaching here come from outside the inner try, such as a failed cast
                // while reading the parameters, so DtoResponse is usually still null and an empty
                // response is returned.
                if (null == DtoResponse)
                {
                    DtoResponse = new DTOResponse();
                }

                return DtoResponse;
            }
        }

        /// <summary>
        /// Merges SNMP tables into wmiAsset in place, using only snmpAsset[0] and only tables named
        /// in the list. Example: list "A,B", WMI tables A and C, SNMP tables A, B and D gives A
        /// (from SNMP), C, then B; D is skipped. The list is split on commas without trimming, so
        /// "A, B" looks for " B". Errors are logged and swallowed, leaving any replacements already
        /// made in place.
        /// </summary>
        private void AddSNMPTablesForSubmission(T_AssetData wmiAsset, T_AssetData[] snmpAsset, string snmpTablesToSubmitData)
        {
            try
            {
                if (null != Logger)
                { 
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.Debug("******************************************");
                        Logger.Debug("Starting to add SNMP tables to the list of");
                        Logger.Debug("discovered tables which will be submitted.");
                        Logger.Debug("******************************************");
                    }
                }
                if (null != wmiAsset && null != wmiAsset.CimData && null != snmpAsset && snmpAsset.Length > 0 && null != snmpAsset[0] && !string.IsNullOrEmpty(snmpTablesToSubmitData) && null != snmpAsset[0].CimData && snmpAsset[0].CimData.Length > 0)
                { 
                    if(null != Logger)
                        Logger.TraceFormat("SNMP Tables to submit data for: {0}", snmpTablesToSubmitData);

                    List<string> snmpTablesToSubmit = new List<string>(snmpTablesToSubmitData.Split(','));

                    T_AssetData snmpAssetData = snmpAsset[0];

                    List<T_CimData> tablesToAddForSubmission = new List<T_CimData>();

                    foreach (T_CimData snmpCimTable in snmpAssetData.CimData)
                    {
                        // List.Contains and string.Equals below compare names exactly, case
                        // included.
                        if (snmpTablesToSubmit.Contains(snmpCimTable.CimTableName))
                        {
                            bool foundTableToReplace = false;

                            for (int wmiCimDataTableIndex = 0; wmiCimDataTableIndex < wmiAsset.CimData.Length; wmiCimDataTableIndex++)
                            {
                                T_CimData wmiCimTable = wmiAsset.CimData[wmiCimDataTableIndex];

                                if (wmiCimTable.CimTableName.Equals(snmpCimTable.CimTableName))
                                {
                                    if (null != Logger)
                                        Logger.TraceFormat("Replacing WMI discovered data with SNMP discovered data for table  {0}", wmiCimTable.CimTableName);

                                    wmiAsset.CimData[wmiCimDataTableIndex] = snmpCimTable;
                                    foundTableToReplace = true;
                                    // Stops at the first WMI table with the same name, so only
                                    // that one is replaced.
                                    break;
                                }
                            }

                            if (!foundTableToReplace)
                            {
                                tablesToAddForSubmission.Add(snmpCimTable);
                            }
                        }
                    }

                    if (null != tablesToAddForSubmission && tablesToAddForSubmission.Count > 0)
                    {
                        List<T_CimData> allCimDataList = new List<T_CimData>();

                        allCimDataList.AddRange(wmiAsset.CimData);

                        Logger.TraceFormat("Adding SNMP discovered tables to the final submission list.");

                        foreach (T_CimData cimData in tablesToAddForSubmission)
                        {
                            Logger.TraceFormat("Adding SNMP discovered table to submission list. CIM table name: {0}", cimData.CimTableName);
                            allCimDataList.Add(cimData);
                        }

                        // A new array replaces CimData because arrays cannot grow; replaced tables
                        // keep their positions and appended ones follow in SNMP order.
                        wmiAsset.CimData = allCimDataList.ToArray();
                    }
                }
            }
            catch (Exception e)
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat(" *** ERROR *** Failed to add SNMP tables for submission. Error: {0}",
                    				   e.Message);
                }
            }
            finally
            {
                if (null != Logger)
                {
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.Debug("*************************************************************");
                        Logger.Debug("Finished adding SNMP tables to the list of discovered tables.");
                        Logger.Debug("**************************************************************");
                    }
                }
            }
        }

        /// <summary>
        /// Probes the local machine over SNMP using the request's ports, MIB OIDs and properties.
        /// The result is never null: every path returns either the initial empty array or the
        /// one-element array built after a successful scan.
        /// </summary>
        private T_AssetData[] ScanSNMP(DTORequest dtoRequest)
        {
            T_AssetData[] snmpAssetData = new T_AssetData[0];

            try
            {
                string errorMessage = string.Empty;
                T_DiscoverService[] ports = null;
                ArrayList mibs = new ArrayList();
                Hashtable properties = null;
                IPAddress ip = IPAddress.Loopback;

                // ports retrieval from DTORequest parameter
                Hashtable TaskParameters = dtoRequest.getTaskParameter();
                if (TaskParameters.Contains(Keys.ASSET_DISCO_PORTS))
                {
                    ports = (T_DiscoverService[])TaskParameters[Keys.ASSET_DISCO_PORTS];
                }

                // retrieving other scanning property
                if (TaskParameters.Contains(Keys.ASSET_DISCO_PROPERTY))
                {
                    properties = (Hashtable)TaskParameters[Keys.ASSET_DISCO_PROPERTY];
                }
                else
                {
                    // Only logged: properties stays null, the ContainsKey call below then throws,
                    // and the catch returns the empty array.
                    errorMessage = "NAAssetMgr Run: failed to find the scan related property in DtoRequest";
                    if (Logger.IsErrorEnabled)
                        Logger.Error(errorMessage);
                }

                // The flag is stored as a string here; bool.Parse accepts "true" or "false" in any
                // case, and any other value throws FormatException, which the catch turns into an
                // empty result.
                if (properties.ContainsKey(SNMP_ENABLED_KEY) && bool.Parse((string)properties[SNMP_ENABLED_KEY]))
                {
                    if (TaskParameters.Contains(Keys.ASSET_DISCO_MIBOID))
                    {
                        T_MIBOID[] allMibs = (T_MIBOID[])TaskParameters[Keys.ASSET_DISCO_MIBOID];
                        foreach (T_MIBOID _miboid in allMibs)
                        {
                            // Each T_MIBOID becomes an NAMIBSetting from its OID and index, kept
                            // in request order.
                            NASnmpProbe.NAMIBSetting mibSetting = new NASnmpProbe.NAMIBSetting(_miboid.MIBOID, _miboid.Index);
                            mibs.Add(mibSetting);
                        }
                    }

                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("ScheduleType is {0}", dtoRequest.GetSchdulerType());
                    }

                    NAAssetScanner lAssetScanner =
                        new NAAssetScanner(ip, ports, mibs, properties, dtoRequest.GetSchdulerType(),false);

                    bool scanSNMPSucceeded = lAssetScanner.ScanSNMP();

                    if (scanSNMPSucceeded)
                    {
                        T_AssetData snmpAsset = CimHelper.CreateRemoteAssetData(
                            lAssetScanner.HostName,
                            lAssetScanner.ScanIP,
                            lAssetScanner.FQDN,
                            lAssetScanner.TCIM,
                            null);

                        snmpAssetData = new T_AssetData[1];
                        snmpAssetData[0] = snmpAsset;

                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("*** SNMP Asset Discovery report for device {0} *** START",
                                               ip.ToString());
                            // The report lines are built only when debug logging is on, since
                            // OutputAssetData is called inside the check.
                            string[] messages = CimHelper.OutputAssetData(snmpAsset);
                            foreach (string message in messages)
                            {
                                Logger.Debug(message);
                            }
                            Logger.DebugFormat("*** SNMP Asset Discovery report for device {0} *** END",
                                               ip.ToString());
                        }
                    }                    
                }
                else if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("SNMP scan is not enabled.");
                }
            }
            catch (Exception e)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat(" *** ERROR *** Failed to scan SNMP. Error: {0}", 
                    				   e.Message);
                }
            }

            return snmpAssetData;
        }

        /// <summary>
        /// A null asset gives a null response, and full scans use the constructor that also takes
        /// the schedule type. Other scans first look up the lastloggedinuser table and record it in
        /// the static m_latestResult: added the first time, later replaced when
        /// CimDataTableNotChanged reports a difference.
        /// </summary>
        private void PrepareResponse(int jobId, T_AssetData asset, bool bIsFullScan, out DTOResponse dtoResponse, string ErrorMessage, string ScheduleType)
        {
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("Scan Task:{0}, PrepareResponse, the scan is {1} Error message: {2}",  jobId, bIsFullScan ? "Full" : "Simple", ErrorMessage);
            }

            if (null == asset)
            {
                dtoResponse = null;
                return;
            }
            T_AssetData[] assetData = new T_AssetData[] { asset };
            if (bIsFullScan)
            {
                dtoResponse = new DTOResponse(assetData, jobId, true, ErrorMessage, bIsFullScan, ScheduleType);
            }
            else
            {
                // find lastloggedinuser from CimData
                T_CimData cimData = null;
                // Takes the first table named lastloggedinuser; cimData stays null if there is
                // none. asset.CimData is enumerated here, so it must not be null.
                foreach (T_CimData data in asset.CimData)
                {
                    if (data.CimTableName.CompareTo("lastloggedinuser") == 0)
                    {
                        cimData = data;
                        break;
                    }
                }

                if (m_latestResult.Contains("lastloggedinuser"))
                {
                    T_CimData oldCimData = (T_CimData)m_latestResult["lastloggedinuser"];
                    // A null on either side counts as changed, so the stored entry is then
                    // overwritten, possibly with null.
                    if (CimDataTableNotChanged(cimData, oldCimData))
                        dtoResponse = null;
                    else
                        m_latestResult["lastloggedinuser"] = cimData;
                }
                else
                {
                    // Hashtable.Add would throw on a duplicate key, which the Contains check above
                    // prevents.
                    m_latestResult.Add("lastloggedinuser", cimData);
                }

                // The response is returned whether or not the table changed: a later quick scan
                // with nothing new is dropped by Execute, and an unchanged MSPA state by MSPAScan.
                dtoResponse = new DTOResponse(assetData, jobId, true, ErrorMessage, bIsFullScan);
            }
        }

        /// <summary>
        /// Returns false when either table is null; otherwise returns CimHelper.CompareCimData's
        /// result for the two tables.
        /// </summary>
        private bool CimDataTableNotChanged(T_CimData tCimData1, T_CimData tCimData2)
        {
            if (tCimData1 == null)
                return false;
            if (tCimData2 == null)
                return false;

            return CimHelper.CompareCimData(tCimData1, tCimData2);
        }
    }
}
