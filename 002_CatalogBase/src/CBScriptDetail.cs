/*
 * Holds two internal path strings as a small data carrier. Neither property is set here, so each
 * stays null until a caller in this assembly, or one granted internals access, assigns it. The
 * class has no behaviour of its own.
 */
#region
using ALog;
using CatalogBase.Connections;
using System;
using System.IO.Compression;
using System.Xml.Serialization;

#endregion

namespace CatalogBase
{
	// Seven class-level identity demands, each naming one strong-named assembly by public key,
	// name and version.
	[System.Security.Permissions.StrongNameIdentityPermission(System.Security.Permissions.SecurityAction.Demand, PublicKey = "0024000004800000940000000602000000240000525341310004000001000100fb273db4888176c743710291910d04d6e649c2e8829a9552248146824f98b847f5744795c21feaf464795ff773cbac74654914903920fb128abdec7aa0afb36a2ec4317886a4de8dfaba9cd1755ce54ae7331c11a1a26aa34abefe013ec12004eb8a54dedc7cfcddedcf76e4e87c503def2eceea9d611ace85a2936fc947b0aa", Name = "CatalogCompare", Version = "1.5.2.0")]
	[System.Security.Permissions.StrongNameIdentityPermission(System.Security.Permissions.SecurityAction.Demand, PublicKey = "002400000480000094000000060200000024000052534131000400000100010099cffdae1b199e9957cb4659db4c04afbe744bd2884f366e6830ff3e6201e9438ca141a235b3ac41b6e371070fa0013376b5b2e92924238a81c7c707934a860fa9444957400de37d631c35e2f01a5e3cc5bf03432f8a3ca835250c7e11a1c93e94c38098586a8c988821806cbbec0cc6ed586c71f18bf868ffb3ffdb8badf4b2", Name = "CatCompare", Version = "0.5.2.1")]
	[System.Security.Permissions.StrongNameIdentityPermission(System.Security.Permissions.SecurityAction.Demand, PublicKey = "002400000480000094000000060200000024000052534131000400000100010003645d1e6e7abd53849542cb615eecce9fc0f6b66e77b043d3633c955a18528f5ba75004edeb8988087c519630e7e07938883a4fb402ae8fcb014825dcb6cac8b6300bebf7184d9c30408a29247647f7318b9e6955bb958a0b805ab14f7bdebeb2ff274ead967a84406eec7f288c88aad522c441b5288b842cecb356a92252c3", Name = "CatalogBrowser", Version = "0.9.0.0")]
	[System.Security.Permissions.StrongNameIdentityPermission(System.Security.Permissions.SecurityAction.Demand, PublicKey = "00240000048000009400000006020000002400005253413100040000010001009378fb9d04fabb4626980947274215258ace7b24b022f74a842afa2488aaf2eb6e2ef170f4bf1665bcf0ad16b0c27eca334fdf5e09290733fb710e9473acfd0e933d0b8695637db5c9116b625e3c1f7c10d1be7f0937a95fe9337fd3e150c781e87456b6b2e6c4eadab037aa5fc261876726ccf23af445dec3fba53aed767fda", Name = "CatBrowser", Version = "0.1.1.0")]
	[System.Security.Permissions.StrongNameIdentityPermission(System.Security.Permissions.SecurityAction.Demand, PublicKey = "0024000004800000940000000602000000240000525341310004000001000100cb7f3b044c32d74377ddc833aa8c8106776311eccd61693f21dbe593b0297b9960c8484b6a179cf0b0608464711533f2d5b99251d3a94ebed8c93e9fd359ac702f90ed685fe61ea34135d8b7c18d2feb11eb046367380695782c41964ce9c68cd79f667e1f3efff5fd4710796801ca6f8bd720f0f5d7da8db474d1a320f709bf", Name = "CBTreeOps", Version = "0.6.1.0")]
	[System.Security.Permissions.StrongNameIdentityPermission(System.Security.Permissions.SecurityAction.Demand, PublicKey = "0024000004800000940000000602000000240000525341310004000001000100834852bd033596ffcce1244f57b6c52e66ebd8334e5ce6e31caa2ffb3cbfeba4c61e19975d1b889b22cb4a6556f188fa7f0690f0ab8d3c122c77af50c9714be09e958ca9b62e773aa7a45ca3c0005618b8791ca09ba35729e215badb832802aea786831020a1110d88cd424fc1814f40498daf8a4986d62d884baedefe21b6b4", Name = "TreeOps", Version = "0.6.1.0")]
	[System.Security.Permissions.StrongNameIdentityPermission(System.Security.Permissions.SecurityAction.Demand, PublicKey = "00240000048000009400000006020000002400005253413100040000010001001562fe46f42fa570c12cea034284162cbfba3b5346b5c9477c2624f3940796f41891e95a9ad596da1ea10f2ca8901c5a07f3531c9426cd0ef60980bbd61c7d1794dd383c241736afad8d0ba65157c120c80d900c878aaa9ca5e693bd19eb51d09c73b284cc78420c83524c1b95700c624d2908aff8ddf4d22b9c5556531decdd", Name = "TextOps", Version = "0.6.1.0")]
	internal class CBScriptDetail
	{


		// Plain auto-property, null until assigned; nothing here checks that it names an existing
		// location.
		internal string catalogFolderScriptPath { get; set; }
		// Independent of catalogFolderScriptPath, with no rule linking the two values; each must
		// be set separately.
		internal string catalogFolderZipPath { get; set; }
	}
}
