/*
 * Holds one loaded module's manifest, instance, health and last error; the internal setters
 * restrict changes to this assembly.
 */
namespace DalroLia.V2.Core {
    using System;
    using System.Security.Cryptography;
    using System.Web.Script.Serialization;
    using DalroLia.V2.Contracts;
    public sealed class ModuleRuntime {
		public ModuleManifest Manifest{ get; internal set; }
		public IDalroLiaModule Instance{ get; internal set; }
		public ModuleHealth Health{ get; internal set; }
		public Exception LastError{ get; internal set; }
	}
}
