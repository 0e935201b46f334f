using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using Microsoft.Data.SqlClient;
using System.Security;
using System.Security.Permissions;
using ALog;
using CatCompare;

namespace CatalogBase
{
	// Each StrongNameIdentityPermission demand names one caller identity by public key, assembly
	// name and version. A caller whose signature, name or version differs from all four entries
	// fails the demand.
	[StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "0024000004800000940000000602000000240000525341310004000001000100fb273db4888176c743710291910d04d6e649c2e8829a9552248146824f98b847f5744795c21feaf464795ff773cbac74654914903920fb128abdec7aa0afb36a2ec4317886a4de8dfaba9cd1755ce54ae7331c11a1a26aa34abefe013ec12004eb8a54dedc7cfcddedcf76e4e87c503def2eceea9d611ace85a2936fc947b0aa", Name = "CatalogCompare", Version = "1.5.2.0")]
	[StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "002400000480000094000000060200000024000052534131000400000100010099cffdae1b199e9957cb4659db4c04afbe744bd2884f366e6830ff3e6201e9438ca141a235b3ac41b6e371070fa0013376b5b2e92924238a81c7c707934a860fa9444957400de37d631c35e2f01a5e3cc5bf03432f8a3ca835250c7e11a1c93e94c38098586a8c988821806cbbec0cc6ed586c71f18bf868ffb3ffdb8badf4b2", Name = "CatCompare", Version = "0.5.2.1")]
	[StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "002400000480000094000000060200000024000052534131000400000100010003645d1e6e7abd53849542cb615eecce9fc0f6b66e77b043d3633c955a18528f5ba75004edeb8988087c519630e7e07938883a4fb402ae8fcb014825dcb6cac8b6300bebf7184d9c30408a29247647f7318b9e6955bb958a0b805ab14f7bdebeb2ff274ead967a84406eec7f288c88aad522c441b5288b842cecb356a92252c3", Name = "CatalogBrowser", Version = "0.5.1.0")]
	[StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "00240000048000009400000006020000002400005253413100040000010001009378fb9d04fabb4626980947274215258ace7b24b022f74a842afa2488aaf2eb6e2ef170f4bf1665bcf0ad16b0c27eca334fdf5e09290733fb710e9473acfd0e933d0b8695637db5c9116b625e3c1f7c10d1be7f0937a95fe9337fd3e150c781e87456b6b2e6c4eadab037aa5fc261876726ccf23af445dec3fba53aed767fda", Name = "CatBrowser", Version = "0.1.1.0")]
	[DefaultPropertyAttribute("Name")]

	public class CBEnvironmentReference
	{
		// Every log entry this class writes passes this telemetry table identifier to the logger
		// along with the message.
		private const string TelemetryTable = "http://telemetry.example/tables/CatalogCompareTelemetry";

		private KLog klog;
		private KLogMessage klm;
		private string sourceClass;
		private string method;
		private string msg;
		private KLogMessage.EventType eventtype;
		private KLogMessage.LevelType level;
		private CBOptions _opt;

		/// <summary>
		///		Returns the ReferenceId of the current ssisdb Reference
		/// </summary>
		internal long ReferenceId { get; set; }
		/// <summary>
		///		Returns the Id of the SSISDB Project associated with the Reference
		/// </summary>
		internal long ProjectId { get; set; }
		/// <summary>
		///		Returns the Reference Type of the Reference. Expected values will be R or A
		/// </summary>
		internal string ReferenceType { get; set; }
		/// <summary>
		///		Returns the name of the folder in which the Reference's Environment resides. 
		/// </summary>
		internal string EnvironmentFolderName { get; set; }
		/// <summary>
		///		The name of the Reference's Environment, Local for a local reference.
		/// </summary>
		internal string EnvironmentName { get; set; }
		/// <summary>
		///		Reference validation status, U for Unvalidated, I for Invalid, V for Valid and N for Nonexistant
		/// </summary>
		internal string ValidationStatus { get; set; }
		/// <summary>
		///		The last time that the reference was validated.
		/// </summary>
		internal DateTimeOffset LastValidationTime { get; set; }
		// The reference's own folder id and name, kept apart from EnvironmentFolderName and set
		// from the matching constructor arguments.
		internal Int64 EnvironmentReferenceFolderId { get; set; }
		internal string EnvironmentReferenceFolderName { get; set; }
		/// <summary>
		///		The ReferenceDisplayName.
		/// </summary>
		internal string EnvironmentReferenceDisplayName { get; set; }
		/// <summary>
		///		The Path to the CatalogCompare logfile.
		/// </summary>
		public string LogFileFolder { get; set; }
		/// <summary>
		///		The logfile name for CatalogCompare
		/// </summary>
		public string LogFileName { get; set; }

		/// <summary>
		///		Constructor for the new CBEnvironmentReference object.
		/// </summary>
		public CBEnvironmentReference(CBOptions opt
											, long referenceid
											, long projectid
											, string referencetype
											, string environmentfoldername
											, string environmentname
											, string validationstatus
											, DateTimeOffset lastvalidationtime
											, long environmentReferenceFolderId
											, string environmentReferenceFolderName
											, string environmentReferenceDisplayName
											, string logFileFolder
											, string logFileName
											, KLog klog
											, Font BaseFont)
		{

			//Set the log information
			this.LogFileFolder = logFileFolder;
			this.LogFileName = logFileName;

			//Set the options for the CatalogCompare configuration
			_opt = opt;

			//If we're using another log file, set it
			if (this.klog == null)
			{
				this.klog = klog;
			}

			//Set the necessary log and telemetry values
			this.sourceClass = "CBReferenceMapping";
			// The log fields are set once here and never reassigned, since the class has no other
			// methods.
			this.method = "Constructor";

			// Every entry from this class is logged as a Runtime event at Info level.
			this.eventtype = KLogMessage.EventType.Runtime;
			this.level = KLogMessage.LevelType.Info;

			// The message is only formatted and written when the configured depth reaches
			// Construct. At lower verbosity the logger is not touched at all.
			if (_opt.LogDepth >= CatCompare.Options.LogVerbosity.Construct)
			{
				this.msg = string.Format("Initializing CBEnvironmentReference, ReferenceDisplayName: {0}", environmentReferenceDisplayName);
				this.klm = new KLogMessage(this.sourceClass, this.method, msg, this.level, this.eventtype);
				// The logger is dereferenced here, so a null klog with Construct logging enabled
				// throws before any property is assigned.
				this.klog.writeOneLog(this.klm, TelemetryTable);
			}

			try
			{
				// Properties are assigned after the log entry, so the logged display name comes
				// from the argument rather than the property.
				this.ReferenceId = referenceid;
				this.ProjectId = projectid;
				this.ReferenceType = referencetype;
				this.EnvironmentFolderName = environmentfoldername;
				this.EnvironmentName = environmentname;
				this.ValidationStatus = validationstatus;
				this.LastValidationTime = lastvalidationtime;
				this.EnvironmentReferenceFolderId = environmentReferenceFolderId;
				this.EnvironmentReferenceFolderName = environmentReferenceFolderName;
				this.EnvironmentReferenceDisplayName = environmentReferenceDisplayName;
			}
			catch (Exception)
			{
				
			}
		}
	}
}
