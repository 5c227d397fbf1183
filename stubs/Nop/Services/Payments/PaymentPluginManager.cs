// Stand-in for nopCommerce (the host program): payment method plug-ins. Written from the plug-in's callers.
using Nop.Services.Plugins;

namespace Nop.Services.Payments;

public interface IPaymentMethod : IPlugin
{
}

public interface IPaymentPluginManager
{
    /// <summary>
    /// The payment methods the host registered as IPaymentMethod.
    /// </summary>
    Task<IList<IPaymentMethod>> LoadAllPluginsAsync();
}

public class PaymentPluginManager(IEnumerable<IPaymentMethod> paymentMethods) : IPaymentPluginManager
{
    public virtual Task<IList<IPaymentMethod>> LoadAllPluginsAsync()
        => Task.FromResult<IList<IPaymentMethod>>(paymentMethods.ToList());
}
