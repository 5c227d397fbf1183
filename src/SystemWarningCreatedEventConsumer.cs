/*
 * Adds a plugin licence notice to the admin system warnings whenever the licence message source
 * returns text. A null or empty message adds no warning.
 */
using System.Threading.Tasks;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Models.Common;
using Nop.Web.Framework.Menu;
using Microsoft.AspNetCore.Http;

namespace MelveVo.Plugin.Misc.BillbeeIntegration
{
    public class SystemWarningCreatedEventConsumer : IConsumer<SystemWarningCreatedEvent>
    {
        #region Fields
        /// <summary>
        /// Supplies the licence message, and it is the only state this consumer holds.
        /// </summary>
        private readonly TestDataPlugin _test;

        #endregion
        #region Ctor
        public SystemWarningCreatedEventConsumer(TestDataPlugin test)
        {
            _test = test;
        }
        #endregion
        #region Methods

        /// <summary>
        /// Handle system warning created event
        /// </summary>
        /// <param name="eventMessage">Event message</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public async Task HandleEventAsync(SystemWarningCreatedEvent eventMessage)
        {
            var msg = await _test.GetMessageAboutLicenceAsync();
            if (string.IsNullOrEmpty(msg))
                return;

            // The text is prefixed with the plugin's system name and marked DontEncode, so any
            // markup in the message is rendered rather than escaped.
            eventMessage.SystemWarnings.Add(new SystemWarningModel
            {
                Level = SystemWarningLevel.CopyrightRemovalKey,
                Text = PluginLog.SystemName + " : " + msg,
                DontEncode = true
            });
        }

        #endregion
    }
}
