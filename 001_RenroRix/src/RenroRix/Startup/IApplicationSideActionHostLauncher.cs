using System.Threading;
using System.Threading.Tasks;

namespace RenroRix.Startup;

/// <summary>
/// Host launch abstraction for ActionManager startup.
///
/// ActionManager 启动宿主的启动抽象。
/// </summary>
internal interface IApplicationSideActionHostLauncher
{
    /// <summary>
    ///Launches the new ActionManager host.
    ///
    ///启动新的 ActionManager 主机。
    /// </summary>
    Task LaunchAsync(CancellationToken cancellationToken);
}
