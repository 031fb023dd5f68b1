using System;

namespace DalroLia.V2.TeamPitwall.Preview
{
    internal sealed class TeamPitwallLocalServerPackageStatus { }
    internal sealed class TeamPitwallLocalServerPreviewHost { }
    internal sealed class TeamPitwallLocalCoordinator { }
    internal sealed class TeamPitwallLiveSpeedSession { }
    internal static class PlannerBrowserApproval { }
}
