/*
 * Debrief session store: list sessions, save one and get an entry back, import from a path, export
 * to a path.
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
