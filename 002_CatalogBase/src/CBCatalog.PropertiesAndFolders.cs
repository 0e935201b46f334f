/*
 * Reads an SSIS catalog's settings from a SQL Server connection into typed fields and a list of
 * CBCatalogProperty nodes, and creates or registers folders in a catalog. getCatalogProperties
 * runs one batch that returns name/value rows. A switch then maps each known name to a field and a
 * property node whose path sits under "Catalog Properties" beneath the given path. addFolder
 * creates a folder on the server only when none of that name exists, can set its description, and
 * then calls minimallyConfigureNewFolder to fill in a CBFolder and add it to the target catalog's
 * Folders list. Logging uses the class members sourceClass, method, msg, level, eventtype and klm,
 * which every method overwrites before writing an entry.
 */
namespace CatalogBase
{
	using System;
	using System.Collections.Generic;
	using System.Data;
	using Microsoft.Data.SqlClient;
	using System.Linq;

	using System.IO;

	using ALog;

    public partial class CBCatalog
	{
		/// <summary>
		/// Fills the catalog fields and rebuilds _cbcatalogproperties from one query on the given
		/// connection, opening it first if it is not open. Each recognised row sets one field, and
		/// sometimes a derived one, and appends one node, or two for SCHEMA_BUILD and
		/// AZURE_WORKERS_COUNT. The node path is path + "Catalog Properties\\" + display name +
		/// "\\". Any exception while reading is logged at Error level and turned into a new
		/// Exception whose message names the property row being handled.
		/// </summary>
		private void getCatalogProperties(SqlConnection connection, string path)
		{
			// These are shared instance members, not locals, so they still hold these values when
			// the catch and the closing log entry run.
			sourceClass = "CatalogBase";
			method = "getCatalogProperties";
			msg = "Starting";
			eventtype = ALog.KLogMessage.EventType.FunctionDetail;
			level = ALog.KLogMessage.LevelType.Detail;
			// The start entry is written only when the configured LogDepth is Level4 or deeper;
			// the entry itself is tagged Level1.
			if (this._opt.LogDepth >= ALog.KLogMessage.LogDepth.Level4)
			{
				klm = new KLogMessage(sourceClass, method, msg, level, eventtype, ALog.KLogMessage.LogDepth.Level1);
				klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
			}
			// Declared outside the try so the catch can report the name and value of the last row
			// read when a conversion fails.
			string propertyName = "";
			string propertyValue = "";
            try
            {
                // @verMajor is taken from the first two characters of SCHEMA_BUILD, so
                // '14.0.3015.40' gives 14. @AzureCount is above zero only when a
                // SCHEMA_VERSION_AZURE row exists. If the catalog.worker_agents view exists, the
                // table variable gets one row: AZURE_WORKERS_COUNT with the count of enabled
                // agents seen online in the last 10 minutes when Azure, or NULL name and value
                // otherwise. The CASE subqueries on that table yield NULL when it is empty, and
                // the outer Where drops every row whose name is NULL.
                string cmdTxt =
@"begin try
declare @verMajor int = 
(Select Convert(int,Substring(property_value, 1, 2))
From SSISDB.[catalog].catalog_properties 
Where property_name = 'SCHEMA_BUILD')
declare @AzureCount int = 
(Select Count(*) As AzureCount
From SSISDB.[catalog].catalog_properties 
Where property_name = N'SCHEMA_VERSION_AZURE')

declare @activeworkeragents int = 0
declare @azureworkerstbl table(property_name nvarchar(255)
, property_value nvarchar(max))
If Exists(Select s.[Schema_Name] + '.' + v.[Table_Name]
           From SSISDB.[Information_Schema].[Views] v
		   Join SSISDB.[Information_Schema].[Schemata] s
		     On s.[Schema_Name] = v.[Table_Schema]
		   Where s.[Schema_Name] = N'catalog'
		     And v.[Table_Name] = N'worker_agents')
 begin
  Insert Into @azureworkerstbl
  Select 
   Case When (@AzureCount > 0)
              Then N'AZURE_WORKERS_COUNT'
     Else NULL
   End As property_name
 , Case When (@AzureCount > 0)
        Then Coalesce((Select Count(*) As AzureSSISWorkerAgentCount
                       From SSISDB.[catalog].[worker_agents] 
                       Where IsEnabled = 1
                         And LastOnlineTime > DateAdd(MINUTE, -10, SYSDATETIMEOFFSET())), '0')
        Else NULL
    End As property_value	
 end

Select 'LAST_REFRESH_DATE' As property_name
, Replace(Convert(nvarchar(20), GetDate(), 102), '.', '-') + ' ' + Convert(nvarchar(20), GetDate(), 108)As property_value
Union All
Select q.property_name, Coalesce(q.property_value, '') As property_value
From
(Select property_name, property_value
 From SSISDB.[catalog].catalog_properties 
 Where property_name <> N'IS_SCALEOUT_ENABLED'
Union All
Select 'SQL_SERVER_EDITION', Convert(nvarchar(1000), SERVERPROPERTY(N'Edition'))
Union All
Select 'SQL_SERVER_ENGINE_EDITION', Convert(nvarchar(1000), SERVERPROPERTY(N'EngineEdition'))
Union All
Select 'SQL_SERVER_PRODUCT_VERSION', Convert(nvarchar(1000), SERVERPROPERTY(N'ProductVersion'))
Union All
 Select Case When ((@verMajor > 13) Or (@AzureCount > 0))
             Then N'IS_SCALEOUT_ENABLED'
		 		Else NULL
	   End As property_name
 , Case When ((@verMajor > 13) Or (@AzureCount > 0))
        Then Coalesce((Select property_value
                       From SSISDB.[catalog].catalog_properties 
                       Where property_name = N'IS_SCALEOUT_ENABLED'), 'FALSE')
        Else NULL
   End As property_value
Union All
 Select Case When ((@AzureCount > 0) And ((Select property_name From @azureworkerstbl) Is Not NULL))
             Then (Select property_name From @azureworkerstbl)
		End As property_name
	  , Case When ((@AzureCount > 0) And ((Select property_name From @azureworkerstbl) Is Not NULL))
	         Then(Select property_value From @azureworkerstbl)
	    End As property_value
Union All
Select 'CURRENT_OPERATION_LOG_SIZE', Convert(varchar, [SSISDB].[catalog].[get_operation_log_size]())
Union All
Select 'VERSION_LOG_SIZE', Convert(varchar, [SSISDB].[catalog].[get_version_log_size]())
Union All
Select 'VERSIONS_RETAINED', Convert(varchar, COUNT(object_id)) From [SSISDB].[catalog].[object_versions] 
Union All
Select 'OPERATIONS_COUNT', Convert(varchar, COUNT(operation_id)) FROM [SSISDB].[catalog].[operations] 
) q
Where q.property_name Is Not NULL
end try
begin catch
Select 'Permissions' As property_name, 'Insufficient' As property_value
end catch
".Replace("\t", "");
				// The result starts with LAST_REFRESH_DATE. Style 102 gives yyyy.mm.dd and the
				// dots become dashes, so the value looks like '2020-01-31 13:05:00'. NULL values
				// become '' through Coalesce, and IS_SCALEOUT_ENABLED is added at most once,
				// defaulting to 'FALSE'. If any statement fails, the catch block returns the
				// single row Permissions/Insufficient instead. Tabs are stripped from the text
				// before it is sent.
				SqlCommand cmd = new SqlCommand(cmdTxt, connection);
				cmd.CommandTimeout = DEFAULT_TIMEOUT;
				// The connection is opened here when needed but is never closed by this method;
				// only the reader is closed.
				if (connection.State != System.Data.ConnectionState.Open)
                {
					connection.Open();
				}
				SqlDataReader r = cmd.ExecuteReader();
				// Base for every node path. For example, path "Srv\\SSISDB\\" gives
				// "Srv\\SSISDB\\Catalog Properties\\Retention Window\\" for the retention row.
				string tmpStringProp = path + "Catalog Properties\\";

				// A fresh list on every call, so calling the method again replaces the nodes
				// rather than appending duplicates.
				_cbcatalogproperties = new List<CBCatalogProperty>();
				string strCatPropPath = "";
				string propertyFolderName = "";
				// Lets only the first IS_SCALEOUT_ENABLED row produce a node if the result ever
				// contains more than one.
				bool foundScaleOutEnabled = false;


				while (r.Read())
				{
                    // The query guarantees non-NULL names and turns NULL values into '', so these
                    // reads give plain strings.
                    propertyName = r["property_name"].ToString();
                    propertyValue = r["property_value"].ToString();
                    switch (propertyName)
                    {
                        // The refresh date is the database server's clock at query time, stored as
                        // text exactly as formatted by the query.
                        case "LAST_REFRESH_DATE":
                            _lastRefreshDate = r["property_value"].ToString();
                            propertyFolderName = "Last Refresh Date";
                            strCatPropPath = tmpStringProp + propertyFolderName + "\\";
                            CBCatalogProperty lastrefresh = new CBCatalogProperty(this._opt,
                                this,
                                 propertyFolderName,
                                _lastRefreshDate,
                            strCatPropPath,
                            this.Klog.LogFileFolder,
                            this.Klog.LogFileName,
                            this.klog, "");
                            _cbcatalogproperties.Add(lastrefresh);
                            break;
                        case "DEFAULT_EXECUTION_MODE":
                            // Convert.ToInt32 throws on non-numeric text, and that lands in the
                            // catch. Only 0 shows as "Server"; any other number, such as 1, shows
                            // as "Scale Out".
                            _defaultExecutionMode = Convert.ToInt32(r["property_value"]);
                            string defaultExecutionMode = (_defaultExecutionMode == 0 ? "Server" : "Scale Out");
                            propertyFolderName = "Default Execution Mode";
                            strCatPropPath = tmpStringProp + propertyFolderName + "\\";
                            CBCatalogProperty defaultmode = new CBCatalogProperty(this._opt,
                                this,
                                 propertyFolderName,
                                  defaultExecutionMode,
                            strCatPropPath,
                            this.Klog.LogFileFolder,
                            this.Klog.LogFileName,
                            this.klog, "");
                            _cbcatalogproperties.Add(defaultmode);
                            break;
                        case "ENCRYPTION_ALGORITHM":
                            // The algorithm name is copied as returned, with no mapping.
                            _encryptionAlgorithm = r["property_value"].ToString();
                            propertyFolderName = "Encryption Algorithm";
                            strCatPropPath = tmpStringProp + propertyFolderName + "\\";
                            CBCatalogProperty encrypalg = new CBCatalogProperty(this._opt,
                                this,
                                 propertyFolderName,
                                 _encryptionAlgorithm,
                            strCatPropPath,
                            this.Klog.LogFileFolder,
                            this.Klog.LogFileName,
                            this.klog, "");
                            this._cbcatalogproperties.Add(encrypalg);
                            break;
                        case "MAX_PROJECT_VERSIONS":
                            // The numeric field keeps the parsed integer; the node receives its
                            // decimal text.
                            _maxProjectVersions = Convert.ToInt32(r["property_value"]);
                            propertyFolderName = "Max Project Versions";
                            strCatPropPath = tmpStringProp + propertyFolderName + "\\";
                            CBCatalogProperty maxproj = new CBCatalogProperty(this._opt,
                                this,
                                 propertyFolderName,
                                 _maxProjectVersions.ToString(),
                            strCatPropPath,
                            this.Klog.LogFileFolder,
                            this.Klog.LogFileName,
                            this.klog, "");
                            this._cbcatalogproperties.Add(maxproj);
                            break;
                        case "OPERATION_CLEANUP_ENABLED":
                            // The match is exact and case-sensitive, so only "TRUE" yields true;
                            // "True" or '' yield false. The node text is bool.ToString(), "True"
                            // or "False".
                            _operationCleanupEnabled = (r["property_value"].ToString() == "TRUE" ? true : false);
                            propertyFolderName = "Operation Cleanup Enabled";
                            strCatPropPath = tmpStringProp + propertyFolderName + "\\";
                            CBCatalogProperty opcleanup = new CBCatalogProperty(this._opt,
                                this,
                                 propertyFolderName,
                                 _operationCleanupEnabled.ToString(),
                            strCatPropPath,
                            this.Klog.LogFileFolder,
                            this.Klog.LogFileName,
                            this.klog, "");
                            this._cbcatalogproperties.Add(opcleanup);
                            break;
                        case "RETENTION_WINDOW":
                            // The value is parsed as an integer, so a fractional or non-numeric
                            // value fails into the catch.
                            _retentionWindow = Convert.ToInt32(r["property_value"]);
                            propertyFolderName = "Retention Window";
                            strCatPropPath = tmpStringProp + propertyFolderName + "\\";
                            CBCatalogProperty retention = new CBCatalogProperty(this._opt,
                                this,
                                 propertyFolderName,
                                 _retentionWindow.ToString(),
                            strCatPropPath,
                            this.Klog.LogFileFolder,
                            this.Klog.LogFileName,
                            this.klog, "");
                            this._cbcatalogproperties.Add(retention);
                            break;
                        case "SCHEMA_BUILD":
                            // Besides its own node, this row also drives the derived Catalog
                            // Version node added below.
                            _schemaBuild = r["property_value"].ToString();
                            propertyFolderName = "Schema Build";
                            strCatPropPath = tmpStringProp + propertyFolderName + "\\";
                            CBCatalogProperty schb = new CBCatalogProperty(this._opt,
                                this,
                                 propertyFolderName,
                                 _schemaBuild,
                            strCatPropPath,
                            this.Klog.LogFileFolder,
                            this.Klog.LogFileName,
                            this.klog, "");
                            this._cbcatalogproperties.Add(schb);
                            // Keeps the text before the first dot, so "14.0.3015.40" gives "14".
                            // The value needs at least one dot; without one, IndexOf returns -1,
                            // Substring throws, and the catch reports this row.
                            string schemaVersion = _schemaBuild.Substring(0, _schemaBuild.IndexOf("."));
                            // Server names containing "database.windows.net" map only "12" to
                            // 2017. Any other schema version there leaves _catalogVersion
                            // unchanged.
                            if (IS.Server.Name.Contains("database.windows.net"))
                            {
                                //necessary for sql server 2017 behavior in azure when the SCHEMA_BUILD is 12.0.1601.3
                                if (schemaVersion == "12")
                                {
                                    _catalogVersion = 2017;
                                }
                            }
                            else
                            {
                                // Off that host, "11" to "15" map to fixed years. For example,
                                // "13" sets 2016 and "15" sets 2018.
                                switch (schemaVersion)
                                {
                                    case "11":
                                        _catalogVersion = 2012;
                                        break;
                                    case "12":
                                        _catalogVersion = 2014;
                                        break;
                                    case "13":
                                        _catalogVersion = 2016;
                                        break;
                                    case "14":
                                        _catalogVersion = 2017;
                                        break;
                                    case "15":
                                        _catalogVersion = 2018;
                                        break;
                                    // Unlisted versions such as "16" leave _catalogVersion at
                                    // whatever it held before this row.
                                    default:
                                        break;
                                }
                            }

                            // The Catalog Version node is added even when no mapping matched,
                            // showing the field's existing value.
                            propertyFolderName = "Catalog Version";
                            strCatPropPath = tmpStringProp + propertyFolderName + "\\";
                            CBCatalogProperty catversion = new CBCatalogProperty(this._opt,
                                this,
                                 propertyFolderName,
                                 _catalogVersion.ToString(),
                            strCatPropPath,
                            this.Klog.LogFileFolder,
                            this.Klog.LogFileName,
                            this.klog, "");
                            _cbcatalogproperties.Add(catversion);
                            break;
                        case "SCHEMA_VERSION":
                            // SCHEMA_VERSION must be an integer; the Azure schema versions below
                            // are kept as text instead.
                            _schemaVersion = Convert.ToInt32(r["property_value"]);
                            propertyFolderName = "Schema Version";
                            strCatPropPath = tmpStringProp + propertyFolderName + "\\";
                            CBCatalogProperty schv = new CBCatalogProperty(this._opt,
                                this,
                                 propertyFolderName,
                                 _schemaVersion.ToString(),
                            strCatPropPath,
                            this.Klog.LogFileFolder,
                            this.Klog.LogFileName,
                            this.klog, "");
                            this._cbcatalogproperties.Add(schv);
                            break;
                        case "SCHEMA_VERSION_AZURE":
                            // Present only for Azure catalogs, since the query's @AzureCount test
                            // depends on this row existing.
                            _schemaVersionAzure = r["property_value"].ToString();
                            propertyFolderName = "Schema Version Azure";
                            strCatPropPath = tmpStringProp + propertyFolderName + "\\";
                            CBCatalogProperty schvaz = new CBCatalogProperty(this._opt,
                                this,
                                 propertyFolderName,
                                 _schemaVersionAzure,
                            strCatPropPath,
                            this.Klog.LogFileFolder,
                            this.Klog.LogFileName,
                            this.klog, "");
                            this._cbcatalogproperties.Add(schvaz);
                            break;
                        case "SCHEMA_VERSION_AZURE_FROM":
                            _schemaVersionAzureFrom = r["property_value"].ToString();
                            propertyFolderName = "Schema Version Azure From";
                            strCatPropPath = tmpStringProp + propertyFolderName + "\\";
                            CBCatalogProperty schvazfrm = new CBCatalogProperty(this._opt,
                                this,
                                 propertyFolderName,
                                 _schemaVersionAzureFrom,
                            strCatPropPath,
                            this.Klog.LogFileFolder,
                            this.Klog.LogFileName,
                            this.klog, "");
                            this._cbcatalogproperties.Add(schvazfrm);
                            break;
                        case "AZURE_WORKERS_COUNT":
                            // The count comes from the worker_agents subquery, so it reflects
                            // agents active in the last 10 minutes.
                            _workerAgentsCount = Convert.ToInt32(r["property_value"]);
                            propertyFolderName = "Azure Worker Agents Count";
                            strCatPropPath = tmpStringProp + propertyFolderName + "\\";
                            CBCatalogProperty azwc = new CBCatalogProperty(this._opt,
                                this,
                                 propertyFolderName,
                                 _workerAgentsCount.ToString(),
                            strCatPropPath,
                            this.Klog.LogFileFolder,
                            this.Klog.LogFileName,
                            this.klog, "");
                            this._cbcatalogproperties.Add(azwc);
                            // A count of 1 or more gives "Running", and 0 gives "Not Running". The
                            // derived Azure Status node is added right after the count node.
                            if (_workerAgentsCount >= 1)
                            {
                                this._azureStatus = "Running";
                            }
                            else
                            {
                                _azureStatus = "Not Running";
                            }
                            propertyFolderName = "Azure Status";
                            strCatPropPath = tmpStringProp + propertyFolderName + "\\";
                            // This is the only node in the method given a non-empty final
                            // argument, which pairs each status text with a colour name, separated
                            // by "|".
                            CBCatalogProperty azstatus = new CBCatalogProperty(this._opt,
                                this,
                                 propertyFolderName,
                                 this._azureStatus,
                            strCatPropPath,
                            this.Klog.LogFileFolder,
                            this.Klog.LogFileName,
                            this.klog, "Running:Green|Not Running:Red");
                            this._cbcatalogproperties.Add(azstatus);
                            break;
                        case "SERVER_CUSTOMIZED_LOGGING_LEVEL":
                            // The query already turns NULL into '', so in practice the
                            // empty-string test picks the "(none)" text.
                            if (r["property_value"] != null)
                            {
                                if (r["property_value"].ToString() != "")
                                {
                                    _serverCustomizedLoggingLevel = r["property_value"].ToString();
                                }
                                else
                                {
                                    _serverCustomizedLoggingLevel = "(none)";
                                }
                            }
                            else
                            {
                                _serverCustomizedLoggingLevel = "(none)";
                            }

                            propertyFolderName = "Server Customized Logging Level";
                            strCatPropPath = tmpStringProp + propertyFolderName + "\\";
                            CBCatalogProperty loglevel = new CBCatalogProperty(this._opt,
                                this,
                                 propertyFolderName,
                                 _serverCustomizedLoggingLevel.ToString(),
                            strCatPropPath,
                            this.Klog.LogFileFolder,
                            this.Klog.LogFileName,
                            this.klog, "");
                            this._cbcatalogproperties.Add(loglevel);
                            break;
                        case "SERVER_LOGGING_LEVEL":

                            // Values 0 to 4 map to named levels. Any other number, for example
                            // 100, becomes Customized, and the node shows the enum name.
                            int prop = Convert.ToInt32(r["property_value"]);
                            switch (prop)
                            {
                                case 0:
                                    _serverLoggingLevel = LOGGING_LEVEL.None;
                                    break;
                                case 1:
                                    _serverLoggingLevel = LOGGING_LEVEL.Basic;
                                    break;
                                case 2:
                                    _serverLoggingLevel = LOGGING_LEVEL.Performance;
                                    break;
                                case 3:
                                    _serverLoggingLevel = LOGGING_LEVEL.Verbose;
                                    break;
                                case 4:
                                    _serverLoggingLevel = LOGGING_LEVEL.RuntimeLineage;
                                    break;
                                default:
                                    _serverLoggingLevel = LOGGING_LEVEL.Customized;
                                    break;
                            }
                            propertyFolderName = "Server Logging Level";
                            strCatPropPath = tmpStringProp + propertyFolderName + "\\";
                            CBCatalogProperty sll = new CBCatalogProperty(this._opt,
                                this,
                                 propertyFolderName,
                                 _serverLoggingLevel.ToString(),
                            strCatPropPath,
                            this.Klog.LogFileFolder,
                            this.Klog.LogFileName,
                            this.klog, "");
                            this._cbcatalogproperties.Add(sll);
                            break;
                        case "SERVER_OPERATION_ENCRYPTION_LEVEL":
                            // 1 maps to PerExecution and 2 to PerProject. Every other value,
                            // including 0, maps to None.
                            int encrypLevel = Convert.ToInt32(r["property_value"]);
                            switch (encrypLevel)
                            {
                                case 1:
                                    _serverOperationEncryptionLevel = SERVER_OPERATION_ENCRYPTION_LEVEL.PerExecution;
                                    break;
                                case 2:
                                    _serverOperationEncryptionLevel = SERVER_OPERATION_ENCRYPTION_LEVEL.PerProject;
                                    break;
                                default:
                                    _serverOperationEncryptionLevel = SERVER_OPERATION_ENCRYPTION_LEVEL.None;
                                    break;
                            }
                            propertyFolderName = "Server Operation Encryption Level";
                            strCatPropPath = tmpStringProp + propertyFolderName + "\\";
                            CBCatalogProperty soel = new CBCatalogProperty(this._opt,
                                this,
                                 propertyFolderName,
                                 _serverOperationEncryptionLevel.ToString(),
                            strCatPropPath,
                            this.Klog.LogFileFolder,
                            this.Klog.LogFileName,
                            this.klog, "");
                            this._cbcatalogproperties.Add(soel);
                            break;
                        case "VERSION_CLEANUP_ENABLED":
                            // Same exact "TRUE" rule as operation cleanup; any other text gives
                            // false.
                            _versionCleanupEnabled = (r["property_value"].ToString() == "TRUE" ? true : false);
                            propertyFolderName = "Version Cleanup Enabled";
                            strCatPropPath = tmpStringProp + propertyFolderName + "\\";
                            CBCatalogProperty vcleanup = new CBCatalogProperty(this._opt,
                                this,
                                 propertyFolderName,
                                 _versionCleanupEnabled.ToString(),
                            strCatPropPath,
                            this.Klog.LogFileFolder,
                            this.Klog.LogFileName,
                            this.klog, "");
                            this._cbcatalogproperties.Add(vcleanup);
                            break;
                        case "IntegrationRuntimeIdentity":
                            // The identity text is copied as returned and shown unchanged.
                            _integrationRuntimeIdentity = r["property_value"].ToString();
                            propertyFolderName = "Integration Runtime Identity";
                            strCatPropPath = tmpStringProp + propertyFolderName + "\\";
                            CBCatalogProperty iri = new CBCatalogProperty(this._opt,
                                this,
                                 propertyFolderName,
                                 _integrationRuntimeIdentity,
                            strCatPropPath,
                            this.Klog.LogFileFolder,
                            this.Klog.LogFileName,
                            this.klog, "");
                            this._cbcatalogproperties.Add(iri);
                            break;
                        case "IS_SCALEOUT_ENABLED":
                            // A second row of this name is skipped, so the first value wins.
                            if (foundScaleOutEnabled)
                            {
                                break;
                            }
                            foundScaleOutEnabled = true;
                            // The query substitutes 'FALSE' when the property is missing on newer
                            // or Azure catalogs, so such catalogs still get this node.
                            _scaleOutEnabled = (r["property_value"].ToString() == "TRUE" ? true : false);
                            propertyFolderName = "Scale Out Enabled";
                            strCatPropPath = tmpStringProp + propertyFolderName + "\\";
                            CBCatalogProperty soe = new CBCatalogProperty(this._opt,
                                this,
                                 propertyFolderName,
                                 _scaleOutEnabled.ToString(),
                            strCatPropPath,
                            this.Klog.LogFileFolder,
                            this.Klog.LogFileName,
                            this.klog, "");
                            this._cbcatalogproperties.Add(soe);
                            break;
                        case "CURRENT_OPERATION_LOG_SIZE":
                            // The size is parsed as Int32, so a value above Int32.MaxValue throws
                            // OverflowException into the catch. " KB" is appended only to the node
                            // text; the field holds the bare number.
                            _currentOperationLogSize = Convert.ToInt32(r["property_value"]);
                            propertyFolderName = "SSIS Catalog Operation Log Size";
                            strCatPropPath = tmpStringProp + propertyFolderName + "\\";
                            CBCatalogProperty col = new CBCatalogProperty(this._opt,
                                this,
                                 propertyFolderName,
                                 _currentOperationLogSize.ToString() + " KB",
                            strCatPropPath,
                            this.Klog.LogFileFolder,
                            this.Klog.LogFileName,
                            this.klog, "");
                            this._cbcatalogproperties.Add(col);
                            break;
                        case "VERSION_LOG_SIZE":
                            // Same Int32 parse and " KB" suffix as the operation log size.
                            _versionLogSize = Convert.ToInt32(r["property_value"]);
                            propertyFolderName = "SSIS Project Versions Log Size";
                            strCatPropPath = tmpStringProp + propertyFolderName + "\\";
                            CBCatalogProperty vls = new CBCatalogProperty(this._opt,
                                this,
                                 propertyFolderName,
                                 _versionLogSize.ToString() + " KB",
                            strCatPropPath,
                            this.Klog.LogFileFolder,
                            this.Klog.LogFileName,
                            this.klog, "");
                            this._cbcatalogproperties.Add(vls);
                            break;
                        case "VERSIONS_RETAINED":
                            // The query counts rows in object_versions, so this is the number of
                            // stored project versions.
                            _versionsRetained = Convert.ToInt32(r["property_value"]);
                            propertyFolderName = "SSIS Project Versions Retained";
                            strCatPropPath = tmpStringProp + propertyFolderName + "\\";
                            CBCatalogProperty vr = new CBCatalogProperty(this._opt,
                                this,
                                 propertyFolderName,
                                  _versionsRetained.ToString(),
                            strCatPropPath,
                            this.Klog.LogFileFolder,
                            this.Klog.LogFileName,
                            this.klog, "");
                            this._cbcatalogproperties.Add(vr);
                            break;
                        case "OPERATIONS_COUNT":
                            // The query counts rows in operations, so this is the number of logged
                            // operations.
                            _operationsCount = Convert.ToInt32(r["property_value"]);
                            propertyFolderName = "SSIS Catalog Operations Count";
                            strCatPropPath = tmpStringProp + propertyFolderName + "\\";
                            CBCatalogProperty oc = new CBCatalogProperty(this._opt,
                                this,
                                 propertyFolderName,
                                  _operationsCount.ToString(),
                            strCatPropPath,
                            this.Klog.LogFileFolder,
                            this.Klog.LogFileName,
                            this.klog, "");
                            this._cbcatalogproperties.Add(oc);
                            break;
                        case "SQL_SERVER_EDITION":
                            // Uses the value already read into propertyValue, which is the same
                            // text the other cases re-read from the reader.
                            _sqlServerEdition = propertyValue;
                            propertyFolderName = "SQL Server Edition";
                            strCatPropPath = tmpStringProp + propertyFolderName + "\\";
                            CBCatalogProperty sse = new CBCatalogProperty(this._opt,
                                this,
                                 propertyFolderName,
                                  _sqlServerEdition,
                            strCatPropPath,
                            this.Klog.LogFileFolder,
                            this.Klog.LogFileName,
                            this.klog, "");
                            this._cbcatalogproperties.Add(sse);
                            break;
                        // Rows with no case are ignored. These include the engine edition, product
                        // version and Permissions/Insufficient rows, so a permission failure
                        // leaves the list empty without throwing.
                        default:
                            break;
                    }
                }
                // Reached only after every row is read; an exception skips it and goes straight to
                // the catch.
                r.Close();
            }
            catch (Exception ex)
            {
                // msg is built while method still holds "getCatalogProperties". The error entry is
                // written whatever LogDepth is set to, and callers get a new Exception carrying
                // only this message text.
                sourceClass = "CBCatalog";
                msg = string.Format("\n\n{0}.{1} Property Name: {2} Property Value: {3}\nError Message: {4}"
                    , sourceClass, method, propertyName, propertyValue, ex.Message);
                method = "getCatalogProperties";
                level = ALog.KLogMessage.LevelType.Error;
                eventtype = ALog.KLogMessage.EventType.FunctionDetail;
                klm = new KLogMessage(sourceClass, method, msg, KLogMessage.LevelType.Error,
                        eventtype, KLogMessage.LogDepth.Level1);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new Exception(msg);
            }

            // The closing entry reuses sourceClass from the start, "CatalogBase", because the
            // catch did not run.
            msg = "Completed";
			method = "getCatalogProperties";
			eventtype = ALog.KLogMessage.EventType.FunctionDetail;
			level = ALog.KLogMessage.LevelType.Detail;
			if (this._opt.LogDepth >= ALog.KLogMessage.LogDepth.Level4)
			{
				klm = new KLogMessage(sourceClass, method, msg, level, eventtype, ALog.KLogMessage.LogDepth.Level1);
				klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
			}
		}

		/// <summary>
		/// The path argument is not used; the catalog is whatever the server's CBIS already holds.
		/// </summary>
		public static CBCatalog getCatalog(string path, CBServer cbserver)
		{
			return cbserver.CBIS.Catalog;
		}
		/// <summary>
		/// Returns the first folder whose FolderId matches. Returns null when Folders is null,
		/// empty or has no match.
		/// </summary>
		public CBFolder getFolderById(Int64 folderId)
		{
			CBFolder foundFolder = null;
			try
			{
				if (Folders != null && Folders.Count > 0)
				{
					foreach (var folder in Folders.Where(f => f.FolderId == folderId))
					{
						foundFolder = folder;
						break;
					}
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}
			return foundFolder;
		}
		/// <summary>
		/// Makes sure a folder named folderName exists on the target server and in
		/// targetCatalog.Folders. Returns true when the whole sequence succeeds. When the server
		/// error starts with "The folder '&lt;name&gt;' already exists", the folder is still
		/// registered in memory but false is returned. Any other error is logged and rethrown as a
		/// new Exception.
		/// </summary>
		public bool addFolder(CBCatalog targetCatalog
			, string folderName
			, SqlConnection targetConnection, string targetFolderPath
			, string folderDescription = null)
		{
			sourceClass = "CBCatalog";
			method = "addFolder folder: " + folderName;
			msg = "Starting";
			level = ALog.KLogMessage.LevelType.Detail;
			// The start entry uses the FCSFCE event type; the success entry further down switches
			// to FunctionDetail.
			eventtype = ALog.KLogMessage.EventType.FCSFCE;
			if (_opt.LogDepth >= KLogMessage.LogDepth.Level4)
			{
				klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Level1);
				klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
			}
			bool added = false;
			CBFolder newFolder = new CBFolder();
			// The query-safe name is stored on the CBFolder through minimallyConfigureNewFolder;
			// the SQL below uses the raw name as a parameter.
			string folderQuerySafeName = CBUtil.returnQuerySafeName(folderName, "folder");
			string description = CBUtil.returnQuerySafeName(folderDescription, "folder");
			try
			{
				if (targetConnection.State != System.Data.ConnectionState.Open)
				{
					targetConnection.Open();
				}

				// Looks up the id by name and creates the folder only when none exists, so running
				// this again for an existing name creates nothing and just selects the id.
				string cmdTxt =
@"
declare @folder_id bigint = (Select folder_id
                            From SSISDB.[catalog].folders
                            Where [name] = @folderName)
If (@folder_id Is NULL)
 begin
  Exec SSISDB.[catalog].create_folder
    @folder_name=@folderName
  , @folder_id=@folder_id OUTPUT
 end
Else
 begin
  Select @folder_id;
 end ";
				SqlCommand cmd = new SqlCommand();
                cmd.Connection = targetConnection;
				cmd.CommandText = cmdTxt;
				// The name is bound as an NVarChar parameter, not concatenated into the SQL text.
				cmd.Parameters.Add(new SqlParameter("@folderName", SqlDbType.NVarChar)).Value = folderName;
				Int64 folderId = Convert.ToInt64(cmd.ExecuteScalar());
				// Runs only after the server call returns, so the in-memory folder is registered
				// only when the server step did not throw.
				newFolder = minimallyConfigureNewFolder(newFolder
					, targetCatalog
					, folderName
					, targetFolderPath, folderQuerySafeName);

				// A null or empty description skips this second call, and the folder keeps
				// whatever description it already had.
				if (!string.IsNullOrEmpty(folderDescription))
				{
					cmd = new SqlCommand();
					cmd.Connection = targetConnection;
					cmd.CommandText = "Exec SSISDB.[catalog].set_folder_description @folder_name=@folderName, @folder_description=@folderDescription";
					cmd.Parameters.Add(new SqlParameter("@folderName", SqlDbType.NVarChar)).Value = folderName;
					cmd.Parameters.Add(new SqlParameter("@folderDescription", SqlDbType.NVarChar)).Value = folderDescription;
					// DEFAULT_TIMEOUT is applied only when the connection string contains
					// "database.windows.net"; other servers use the SqlCommand default timeout.
					if (targetConnection.ConnectionString.Contains("database.windows.net"))
					{
						cmd.CommandTimeout = DEFAULT_TIMEOUT;
					}
					cmd.ExecuteNonQuery();
				}
				level = ALog.KLogMessage.LevelType.Detail;
				eventtype = ALog.KLogMessage.EventType.FunctionDetail;
				msg = "Completed adding folder: " + folderName;
				if (_opt.LogDepth >= KLogMessage.LogDepth.Level4)
				{
					klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Level1);
					klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
				}
				// Set only at the end of the try, so any exception after the create step leaves
				// the result false.
				added = true;
			}
			catch (Exception ex)
			{
				method = "addFolder folder: " + folderName;
				sourceClass = "CBCatalog";
				eventtype = ALog.KLogMessage.EventType.FCSFCE;
				// The match is on the start of the message, so it depends on the server's exact
				// error wording and the exact folder name.
				string existsMessage = "The folder '" + folderName + "' already exists";
				if (ex.Message.StartsWith(existsMessage))
				{
					level = ALog.KLogMessage.LevelType.Detail;
					newFolder = minimallyConfigureNewFolder(newFolder
						, targetCatalog
						, folderName
						, targetFolderPath, folderQuerySafeName);
					// Reports the current size of Folders rather than a count of folders actually
					// created.
					msg = "Completed. Added " + (Folders == null ? "0" : Folders.Count.ToString()) + " folders";
					if (_opt.LogDepth >= KLogMessage.LogDepth.Level4)
					{
						klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Level1);
						klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
					}
				}
				else
				{
					// Errors other than "already exists" are always logged, whatever LogDepth is
					// set to, and then rethrown with the formatted message.
					level = ALog.KLogMessage.LevelType.Error;
					msg = string.Format("\n{0}.{1}.\nError Message: {2} \n ", sourceClass, method, ex.Message);
					klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Level1);
					klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
					throw new Exception(msg);
				}
			}
			return added;
		}
		/// <summary>
		/// Fills in name, catalog, path, query-safe name and options on newFolder, and makes sure
		/// Projects and Environments are non-null lists. It then adds newFolder to
		/// targetCatalog.Folders only when no folder with the same name is already there. The name
		/// check is an exact, case-sensitive string comparison. The same instance is always
		/// returned, even when an existing same-name folder means it was not added.
		/// </summary>
		private CBFolder minimallyConfigureNewFolder(CBFolder newFolder, CBCatalog targetCatalog, string folderName, string targetFolderPath, string folderQuerySafeName)
		{
			newFolder.Name = folderName;
			newFolder.Catalog = targetCatalog;
			newFolder.Path = targetFolderPath;
			newFolder.QuerySafeName = folderQuerySafeName;
			// The options are copied from this catalog instance, not from targetCatalog.
			newFolder._opt = this._opt;
			bool foundFolder = false;
			if (targetCatalog != null && targetCatalog.Folders != null)
			{
				foreach (CBFolder folder in targetCatalog.Folders)
				{
					if (folder.Name == newFolder.Name)
					{
						foundFolder = true;
						break;
					}
				}
			}
			// When a same-name folder is found, the list keeps the existing entry and newFolder
			// stays outside it.
			if (!foundFolder)
			{
				targetCatalog.Folders.Add(newFolder);
			}
			// Existing lists are kept, and only null ones are replaced, so the later code that
			// fills projects and environments always has a list to add to.
			if (newFolder.Projects == null)
			{
				newFolder.Projects = new List<CBProject>();
			}
			if (newFolder.Environments == null)
			{
				newFolder.Environments = new List<CBEnvironment>();
			}
			return newFolder;
		}
	}
}
