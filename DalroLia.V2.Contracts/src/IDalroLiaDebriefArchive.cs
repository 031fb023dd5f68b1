/*
 * Contract for a debrief session store: list sessions, save one, import one from a path, or export
 * one to a path.
 */
using System.Collections.Generic;

namespace DalroLia.V2.Contracts
{
    public interface IDalroLiaDebriefArchive
    {
        IList<ModuleDebriefEntry> GetSessions();
        ModuleDebriefEntry SaveSession(ModuleDebriefEntry entry);
        ModuleDebriefEntry ImportSession(string path);
        void ExportSession(ModuleDebriefEntry entry, string path);
    }

}
