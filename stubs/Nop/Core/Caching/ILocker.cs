// Stand-in for nopCommerce (the host program): the lock by resource name. Written from the plug-in's callers.
namespace Nop.Core.Caching;

public interface ILocker
{
    /// <summary>
    /// Runs the action unless another holder has the resource locked.
    /// </summary>
    /// <returns>true when the action ran; false when the resource was locked</returns>
    Task<bool> PerformActionWithLockAsync(string resource, TimeSpan expirationTime, Func<Task> action);
}
