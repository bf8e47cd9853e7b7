/*
 * Serves the admin configuration page of the Payflow Pro payment plugin in nopCommerce. The GET
 * Configure action loads PayflowProSettings for the active store scope into a ConfigurationModel.
 * The POST action writes the posted values back and then re-renders through the GET action. Every
 * action first checks the ManagePaymentMethods permission, and two actions clear or download the
 * ZENDATRALogger file. A TestDataPlugin instance built in the constructor supplies IsRegisted and
 * StoreUrl to the model and drives the error notifications raised by TestRegister.
 */
using MelveVo.Plugin.Payments.PayflowPro.Domain;
using MelveVo.Plugin.Payments.PayflowPro.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http.Extensions;
using Nop.Core;
using Nop.Services;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using System.IO;
using MelveVo.Plugin.Payments.PayflowPro;
using Microsoft.AspNetCore.Routing;
using Nop.Core.Domain.Directory;
using Nop.Services.Orders;
using Nop.Services.Stores;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Payments.PayflowPro.Controllers
{
    /// <summary>
    /// Only admin users reach these actions, and their routes resolve within the Admin area.
    /// </summary>
    [AuthorizeAdmin]
    [Area(AreaNames.Admin)]
    public class PayflowProPaymentSettingsController : BasePluginController
    {
        private readonly ISettingService _settingService;
        private readonly IPermissionService _permissionService;
        private readonly ILocalizationService _localizationService;
        private readonly INotificationService _notificationService;
        private readonly IStoreContext _storeContext;
        private readonly IStoreService _storeService;
        private readonly IWebHelper _webHelper;

        /// <summary>
        /// Created with new in the constructor rather than injected, so each controller instance
        /// holds its own TestDataPlugin; POST Configure refreshes it before rendering.
        /// </summary>
        private readonly TestDataPlugin testDataPlugin;

        /// <summary>
        /// Set once to false in the constructor and used only as the logger's constructor argument.
        /// </summary>
        private bool DEBUG;
        private readonly ZENDATRALogger.ZENDATRALogger logger;

        /// <summary>
        /// The PayflowProSettings parameter is not kept; both Configure actions load settings
        /// themselves for the current store scope.
        /// </summary>
        public PayflowProPaymentSettingsController(ISettingService settingService,
            IPermissionService permissionService,
            ILocalizationService localizationService,
            INotificationService notificationService,
            IStoreContext storeContext,
            IStoreService storeService,
            IWebHelper webHelper,
            PayflowProSettings payflowProSettings)
        {
            this._settingService = settingService;
            this._permissionService = permissionService;
            this._localizationService = localizationService;
            this._notificationService = notificationService;
            this._storeContext = storeContext;
            this._storeService = storeService;
            this._webHelper = webHelper;

            testDataPlugin = new TestDataPlugin();

            //logger
            DEBUG = false;
            logger = new ZENDATRALogger.ZENDATRALogger(DEBUG);
        }
        #region Testing
         
        /// <summary>
        /// Adds at most one error notification: the "testdata.notregist" resource when IsExpired is
        /// true, otherwise the "testdata.loading" resource when IsRegisted is false, and nothing
        /// when neither holds. It runs at the end of GET Configure, so it also runs after every
        /// POST save, because that action returns Configure().
        /// </summary>
        private async Task TestRegister()
        {
            if (testDataPlugin.IsExpired)
            {
                var queryNotRegist = await _localizationService.GetResourceAsync("testdata.notregist");
                ErrorNotification(queryNotRegist);
            }
            else
            {
                if (!testDataPlugin.IsRegisted)
                {
                    var queryLoading = await _localizationService.GetResourceAsync("testdata.loading");
                    ErrorNotification(queryLoading);
                }
            } 
        }
       
        #endregion

        #region Methods
        /// <summary>
        /// Thin wrappers over INotificationService; encode defaults to true, so the message is
        /// HTML-encoded when shown.
        /// </summary>
        private void ErrorNotification(string message, bool encode = true)
        {
            _notificationService.ErrorNotification(message, encode);
        }
        private void SuccessNotification(string message, bool encode = true)
        {
            _notificationService.SuccessNotification(message, encode);
        }
        /// <summary>
        /// Builds the Razor view path under the plugin folder, for example "Configure" gives
        /// "~/Plugins/MelveVo.Payments.PayflowPro/Views/Configure.cshtml".
        /// </summary>
        private string GetViewPath(string viewName)
        {
            return "~/Plugins/MelveVo.Payments.PayflowPro/Views/" + viewName + ".cshtml";
        }
        #endregion

        public async Task<IActionResult> Configure()
        {
            // Returns the access denied view before any locale resources or settings are touched.
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManagePaymentMethods))
                return AccessDeniedView();

            await InstallLocaleResources.UpdateAsync();

            // Zero means the all-stores scope, and a positive value is the store chosen in the
            // admin store switcher.
            var storeId = await _storeContext.GetActiveStoreScopeConfigurationAsync();

            // For a store scope, nopCommerce returns store-specific values where they exist and
            // the shared values otherwise.
            var payflowproPaymentSettings = await _settingService.LoadSettingAsync<PayflowProSettings>(storeId);

            // The base store location is used for the all-stores scope, and a chosen store
            // replaces it with its own trimmed Url.
            var storeUrlStore = _webHelper.GetStoreLocation();
            if (storeId > 0)
            {
                var store = await _storeService.GetStoreByIdAsync(storeId);
                storeUrlStore = store.Url.Trim();
            }

            // ReturnUrl appends the handler path to the store URL and lower-cases the whole
            // string, so a store Url "Shop/" yields
            // "shop/plugins/paymentpayflowpro/returnhandler/". The path has no leading slash, so
            // the store URL is expected to end with one. TransactModeValues and
            // CreateOrderModeValues are select lists with the current enum value marked as
            // selected.
            var model = new ConfigurationModel
            {
                ActiveStoreScopeConfiguration = storeId,

                Partner = payflowproPaymentSettings.Partner,

                Vendor = payflowproPaymentSettings.Vendor,
                User = payflowproPaymentSettings.User,
                Password = payflowproPaymentSettings.Password,
                UseSandbox = payflowproPaymentSettings.UseSandbox,
                TransactModeId = (int)payflowproPaymentSettings.TransactMode,
                TransactModeValues = await payflowproPaymentSettings.TransactMode.ToSelectListAsync(true),
                CreateOrderModeId = (int)payflowproPaymentSettings.CreateOrderMode,
                CreateOrderModeValues = await payflowproPaymentSettings.CreateOrderMode.ToSelectListAsync(true),
                SupportMultiCurrency = payflowproPaymentSettings.SupportMultiCurrency,
                
                AdditionalFee = payflowproPaymentSettings.AdditionalFee,
                AdditionalFeePercentage = payflowproPaymentSettings.AdditionalFeePercentage,
                SkipPaymentInfo = payflowproPaymentSettings.SkipPaymentInfo,

                ReturnUrl = $"{storeUrlStore}Plugins/PaymentPayflowPro/ReturnHandler/".ToLower(),

                showDebugInfo = payflowproPaymentSettings.showDebugInfo,
                SerialNumber = payflowproPaymentSettings.SerialNumber,  
                
                IsRegisted = testDataPlugin.IsRegisted,
                StoreUrl = testDataPlugin.StoreUrl
            };

            // The override flags tell the view which fields have a store-specific value. In the
            // all-stores scope they keep their default false, and showDebugInfo and SerialNumber
            // get no flag at all.
            if (storeId > 0)
            {
                model.Partner_OverrideForStore = await _settingService.SettingExistsAsync(payflowproPaymentSettings, x => x.Partner, storeId);
                model.Vendor_OverrideForStore = await _settingService.SettingExistsAsync(payflowproPaymentSettings, x => x.Vendor, storeId);
                model.User_OverrideForStore = await _settingService.SettingExistsAsync(payflowproPaymentSettings, x => x.User, storeId);
                model.Password_OverrideForStore = await _settingService.SettingExistsAsync(payflowproPaymentSettings, x => x.Password, storeId);
                model.UseSandbox_OverrideForStore = await _settingService.SettingExistsAsync(payflowproPaymentSettings, x => x.UseSandbox, storeId);
                model.TransactModeId_OverrideForStore = await _settingService.SettingExistsAsync(payflowproPaymentSettings, x => x.TransactMode, storeId);
                model.CreateOrderModeId_OverrideForStore = await _settingService.SettingExistsAsync(payflowproPaymentSettings, x => x.CreateOrderMode, storeId);
                model.SkipPaymentInfo_OverrideForStore = await _settingService.SettingExistsAsync(payflowproPaymentSettings, x => x.SkipPaymentInfo, storeId);
                model.SupportMultiCurrency_OverrideForStore = await _settingService.SettingExistsAsync(payflowproPaymentSettings, x => x.SupportMultiCurrency, storeId);
                model.AdditionalFee_OverrideForStore = await _settingService.SettingExistsAsync(payflowproPaymentSettings, x => x.AdditionalFee, storeId);
                model.AdditionalFeePercentage_OverrideForStore = await _settingService.SettingExistsAsync(payflowproPaymentSettings, x => x.AdditionalFeePercentage, storeId);
            }

            await TestRegister();

            return View(GetViewPath("Configure"), model);
        }

        /// <summary>
        /// Copies the posted model into the loaded settings object and saves each property. It then
        /// clears the settings cache once, refreshes TestDataPlugin and returns the GET action, so
        /// the page shows the stored state with a success notification.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> Configure(ConfigurationModel model)
        {
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManagePaymentMethods))
                return AccessDeniedView();

            // On invalid input the page is rebuilt from stored settings by the GET action, so the
            // posted values are not shown back.
            if (!ModelState.IsValid)
                return await Configure();

            //load settings for a chosen store scope
            var storeId = await _storeContext.GetActiveStoreScopeConfigurationAsync();

            var payflowproPaymentSettings = await _settingService.LoadSettingAsync<PayflowProSettings>(storeId);

            var storeUrlStore = _webHelper.GetStoreLocation();
            if (storeId > 0)
            {
                var store = await _storeService.GetStoreByIdAsync(storeId);
                storeUrlStore = store.Url.Trim();
            }

            payflowproPaymentSettings.Partner = model.Partner;

            payflowproPaymentSettings.Vendor = model.Vendor;
            payflowproPaymentSettings.User = model.User;
            payflowproPaymentSettings.Password = model.Password;
            payflowproPaymentSettings.UseSandbox = model.UseSandbox;

            // The ids come from the select lists and are cast straight back to the enums.
            payflowproPaymentSettings.TransactMode = (TransactMode)model.TransactModeId;
            payflowproPaymentSettings.CreateOrderMode = (CreateOrderMode)model.CreateOrderModeId;
            payflowproPaymentSettings.SupportMultiCurrency = model.SupportMultiCurrency;
            payflowproPaymentSettings.SkipPaymentInfo = model.SkipPaymentInfo;
            payflowproPaymentSettings.AdditionalFee = model.AdditionalFee;
            payflowproPaymentSettings.AdditionalFeePercentage = model.AdditionalFeePercentage;

            payflowproPaymentSettings.showDebugInfo = model.showDebugInfo;

            // Null or empty becomes an empty string, and otherwise surrounding whitespace is
            // removed, so " ABC " is saved as "ABC".
            payflowproPaymentSettings.SerialNumber = string.IsNullOrEmpty(model.SerialNumber) ? "" : model.SerialNumber.Trim();

            // showDebugInfo and SerialNumber are always saved for store 0, so all stores share
            // them whatever scope is active. clearCache is false here and below, so the cache is
            // cleared only once after all saves.
            await _settingService.SaveSettingAsync(payflowproPaymentSettings, x => x.showDebugInfo, 0, false);

            await _settingService.SaveSettingAsync(payflowproPaymentSettings, x => x.SerialNumber, 0, false);

            // With a store scope, a ticked override saves the value for that store, and an
            // unticked one deletes the store-specific value so the shared value applies. In the
            // all-stores scope the value is saved as the shared one.
            await _settingService.SaveSettingOverridablePerStoreAsync(payflowproPaymentSettings, x => x.Partner, model.Partner_OverrideForStore, storeId, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(payflowproPaymentSettings, x => x.Vendor, model.Vendor_OverrideForStore, storeId, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payflowproPaymentSettings, x => x.User, model.User_OverrideForStore, storeId, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payflowproPaymentSettings, x => x.Password, model.Password_OverrideForStore, storeId, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payflowproPaymentSettings, x => x.UseSandbox, model.UseSandbox_OverrideForStore, storeId, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payflowproPaymentSettings, x => x.TransactMode, model.TransactModeId_OverrideForStore, storeId, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payflowproPaymentSettings, x => x.CreateOrderMode, model.CreateOrderModeId_OverrideForStore, storeId, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payflowproPaymentSettings, x => x.SupportMultiCurrency, model.SupportMultiCurrency_OverrideForStore, storeId, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payflowproPaymentSettings, x => x.AdditionalFee, model.AdditionalFee_OverrideForStore, storeId, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payflowproPaymentSettings, x => x.AdditionalFeePercentage, model.AdditionalFeePercentage_OverrideForStore, storeId, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payflowproPaymentSettings, x => x.SkipPaymentInfo, model.SkipPaymentInfo_OverrideForStore, storeId, false);

            //now clear settings cache
            await _settingService.ClearCacheAsync();

            // Called after the cache is cleared, so the following Configure() reads IsRegisted and
            // StoreUrl after the refresh.
            await testDataPlugin.RefreshRegisterAsync();

            var query = await _localizationService.GetResourceAsync("Admin.Plugins.Saved");
            SuccessNotification(query);

            // Re-entering the GET action repeats the permission check, the locale update, the
            // settings load and TestRegister.
            return await Configure();
        }

        /// <summary>
        /// Clears the log file through the logger and returns to Configure, passing the message as
        /// a route value that ends up in the redirect URL's query string.
        /// </summary>
        public async Task<IActionResult> ClearLogFile()
        {
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManagePaymentMethods))
                return AccessDeniedView();
            logger.ClearLogFile();

            return RedirectToAction("Configure",
                              "PayflowProPaymentSettings",
                              new { message = "File has been cleared." });
        }

        public async Task<IActionResult> GetLogFile()
        {
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManagePaymentMethods))
                return AccessDeniedView();

            // A null result leads to the redirect branch, while any non-null array, even an empty
            // one, is sent as a download.
            byte[] fileBytes = await logger.ReadAllBytesAsync();

            if (fileBytes != null)
            {
                // Sent as a generic binary download named after the last segment of the logger's
                // file path.
                return File(fileBytes, "application/octet-stream", Path.GetFileName(logger.GetLogFilePath()));
            }
            else
            {
                return RedirectToAction("Configure",
                              "PayflowProPaymentSettings",
                              new { message = "File is not found." });
            }
        }
    }
}
