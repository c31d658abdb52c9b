/*
 * Runs a store donation app: visitors send a paid message with an optional name, and settled
 * donations can be pushed as alerts to browser overlays. Store admins use cookie-authenticated
 * pages to enable, archive and configure the app. The public form checks the donation and creates
 * an invoice that carries the app's search term and internal tag, and the alerts dashboard later
 * finds settled invoices through that term. The dashboard's replay, test, skip and autoplay
 * actions, and the overlay and dashboard sockets, are handed to CheddarChatLiteService by app id.
 * The overlay page and its socket carry no Authorize attribute and instead check a key stored in
 * the app settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using BTCPayServer;
using BTCPayServer.Abstractions.Contracts;
using BTCPayServer.Abstractions.Extensions;
using BTCPayServer.Abstractions.Models;
using BTCPayServer.Client;
using BTCPayServer.Client.Models;
using BTCPayServer.Controllers;
using BTCPayServer.Data;
using BTCPayServer.Filters;
using BTCPayServer.Models;
using BTCPayServer.Plugins.CheddarChatLite.Services;
using BTCPayServer.Plugins.CheddarChatLite.ViewModels;
using BTCPayServer.Services;
using BTCPayServer.Services.Apps;
using BTCPayServer.Services.Invoices;
using BTCPayServer.Services.Rates;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using NicolasDorier.RateLimits;
using Newtonsoft.Json.Linq;

namespace BTCPayServer.Plugins.CheddarChatLite.Controllers
{
    /// <summary>
    /// Relative route templates below sit under /apps, while templates that start with a slash are
    /// absolute and ignore this prefix.
    /// </summary>
    [Route("apps")]
    [AutoValidateAntiforgeryToken]
    public class UICheddarChatLiteController : Controller
    {
        private AppService _appService;
        private ApplicationDbContextFactory _dbContextFactory;
        private UriResolver _uriResolver;
        private CurrencyNameTable _currencies;
        private DisplayFormatter _displayFormatter;
        private InvoiceRepository _invoiceRepository;
        /// <summary>
        /// Injected invoice controller whose CreateInvoiceCoreRaw builds the donation invoice in
        /// the public POST handler.
        /// </summary>
        private UIInvoiceController _invoiceController;
        /// <summary>
        /// Shared service that receives accepted sockets and handles alert playback, dashboard
        /// refreshes and overlay disconnects, all by app id.
        /// </summary>
        private CheddarChatLiteService _cheddarChatService;
        /// <summary>
        /// Fallback overlay accent color, used when the store's brand color is empty or rejected by
        /// ColorPalette.IsValid.
        /// </summary>
        private const string DefaultAccentColor = "#F5A623";
        /// <summary>
        /// Name given to the app record that Enable creates the first time.
        /// </summary>
        private const string AppName = "CheddarChat Lite";

        public UICheddarChatLiteController(
            AppService appService,
            ApplicationDbContextFactory dbContextFactory,
            UriResolver uriResolver,
            CurrencyNameTable currencies,
            DisplayFormatter displayFormatter,
            InvoiceRepository invoiceRepository,
            UIInvoiceController invoiceController,
            CheddarChatLiteService cheddarChatService,
            IStringLocalizer stringLocalizer)
        {
            _appService = appService;
            _dbContextFactory = dbContextFactory;
            _uriResolver = uriResolver;
            _currencies = currencies;
            _displayFormatter = displayFormatter;
            _invoiceRepository = invoiceRepository;
            _invoiceController = invoiceController;
            _cheddarChatService = cheddarChatService;
            StringLocalizer = stringLocalizer;
        }

        /// <summary>
        /// Localizes every status message and validation error that this controller shows.
        /// </summary>
        public IStringLocalizer StringLocalizer { get; }

        [Authorize(Policy = Policies.CanModifyStoreSettings, AuthenticationSchemes = AuthenticationSchemes.Cookie)]
        [HttpGet("/stores/{storeId}/cheddarchat")]
        public async Task<IActionResult> Index(string storeId)
        {
            // GetStoreApp does not filter out archived apps, so a store whose app is archived is
            // also sent to the settings page and not to the Enable view.
            var app = await GetStoreApp(storeId);
            if (app is not null)
            {
                return RedirectToAction(nameof(UpdateSettings), new { appId = app.Id });
            }

            return View("Enable");
        }

        [Authorize(Policy = Policies.CanModifyStoreSettings, AuthenticationSchemes = AuthenticationSchemes.Cookie)]
        [HttpPost("/stores/{storeId}/cheddarchat")]
        public async Task<IActionResult> Enable(string storeId)
        {
            // The store comes from the request context, not from the storeId route value, which
            // only picks the route here.
            var store = GetCurrentStore();
            if (store is null)
                return NotFound();

            // Reusing the store's oldest existing app keeps repeated Enable posts from creating
            // duplicates, and an archived app is unarchived in place.
            var app = await GetStoreApp(store.Id);
            if (app is null)
            {
                app = new AppData { StoreDataId = store.Id, Name = AppName, AppType = "CheddarChatLite" };
                // Default settings are seeded with the store's default currency before the first
                // save, so the settings page has a currency to show.
                await _appService.SetDefaultSettings(app, store.GetStoreBlob().DefaultCurrency);
                await _appService.UpdateOrCreateApp(app);
            }
            else if (app.Archived)
            {
                await _appService.SetArchived(app, false);
            }

            TempData[WellKnownTempData.SuccessMessage] = StringLocalizer["CheddarChat Lite has been enabled"].Value;
            return RedirectToAction(nameof(UpdateSettings), new { appId = app.Id });
        }

        [Authorize(Policy = Policies.CanModifyStoreSettings, AuthenticationSchemes = AuthenticationSchemes.Cookie)]
        [HttpPost("{appId}/settings/cheddarchat/disable")]
        public async Task<IActionResult> Disable(string appId)
        {
            var app = GetCurrentApp();
            if (app is null)
                return NotFound();

            // Archiving happens only once, so posting Disable again for an archived app only
            // repeats the success message.
            if (!app.Archived)
            {
                await _appService.SetArchived(app, true);
                // Open overlays are disconnected right after archiving so that browser sources
                // stop receiving alerts.
                _cheddarChatService.DisconnectOverlays(app.Id);
            }

            TempData[WellKnownTempData.SuccessMessage] = StringLocalizer["CheddarChat Lite has been disabled"].Value;
            return RedirectToAction(nameof(UpdateSettings), new { appId });
        }

        [Authorize(Policy = Policies.CanModifyStoreSettings, AuthenticationSchemes = AuthenticationSchemes.Cookie)]
        [HttpGet("{appId}/settings/cheddarchat")]
        public IActionResult UpdateSettings(string appId)
        {
            var app = GetCurrentApp();
            var store = GetCurrentStore();
            if (app is null || store is null)
                return NotFound();

            // The GET form is filled from the saved settings, and the title falls back to the
            // store name when it is blank.
            var settings = app.GetSettings<CheddarChatLiteSettings>();
            var vm = new UpdateSettingsViewModel
            {
                Id = appId,
                Archived = app.Archived,
                StoreId = app.StoreDataId,
                StoreDefaultCurrency = store.GetStoreBlob().DefaultCurrency,
                SearchTerm = GetSearchTerm(app),
                Title = GetTitle(settings, store),
                Currency = settings.Currency,
                Description = settings.Description,
                ShowHeader = settings.ShowHeader,
                ButtonText = settings.ButtonText,
                MinAmount = settings.MinAmount,
                MaxMessageLength = settings.MaxMessageLength,
                AutoPlay = settings.AutoPlay,
                AlertImageUrl = settings.AlertImageUrl,
                AlertDuration = settings.AlertDuration,
                TextToSpeech = settings.TextToSpeech,
                Voice = settings.Voice
            };
            return View(vm);
        }

        [Authorize(Policy = Policies.CanModifyStoreSettings, AuthenticationSchemes = AuthenticationSchemes.Cookie)]
        [HttpPost("{appId}/settings/cheddarchat")]
        public async Task<IActionResult> UpdateSettings(string appId, UpdateSettingsViewModel vm)
        {
            var app = GetCurrentApp();
            var store = GetCurrentStore();
            if (app is null || store is null)
                return NotFound();

            var storeBlob = store.GetStoreBlob();
            // Normalizes the currency before it is validated: an empty value becomes the store
            // default, and " eur " becomes "EUR".
            vm.Currency = GetStoreDefaultCurrencyIfEmpty(storeBlob, vm.Currency);
            if (_currencies.GetCurrencyData(vm.Currency, false) is null)
                ModelState.AddModelError(nameof(vm.Currency), StringLocalizer["Invalid currency"]);

            // A whitespace-only URL is not empty, so it reaches IsHttpUrl, trims to nothing, fails
            // TryCreate and gets this error.
            if (!string.IsNullOrEmpty(vm.AlertImageUrl) && !IsHttpUrl(vm.AlertImageUrl))
                ModelState.AddModelError(nameof(vm.AlertImageUrl), StringLocalizer["Please enter a valid http(s) URL"]);

            if (!string.IsNullOrEmpty(vm.Voice) && !CheddarChatLiteVoices.IsValid(vm.Voice))
                ModelState.AddModelError(nameof(vm.Voice), StringLocalizer["Please select a voice"]);

            // The fields below are not posted by the form, so they are filled again before the
            // view is shown once more.
            if (!ModelState.IsValid)
            {
                vm.Id = appId;
                vm.StoreId = app.StoreDataId;
                vm.Archived = app.Archived;
                vm.StoreDefaultCurrency = storeBlob.DefaultCurrency;
                vm.SearchTerm = GetSearchTerm(app);
                return View(vm);
            }

            // Existing settings are read only to keep the overlay key, and every other field is
            // replaced by the posted value.
            var settings = app.GetSettings<CheddarChatLiteSettings>();
            var newSettings = new CheddarChatLiteSettings
            {
                Title = vm.Title,
                Currency = vm.Currency,
                Description = vm.Description,
                ShowHeader = vm.ShowHeader,
                ButtonText = vm.ButtonText,
                MinAmount = vm.MinAmount,
                MaxMessageLength = vm.MaxMessageLength,
                AutoPlay = vm.AutoPlay,
                AlertImageUrl = string.IsNullOrWhiteSpace(vm.AlertImageUrl) ? null : vm.AlertImageUrl.Trim(),
                AlertDuration = vm.AlertDuration,
                TextToSpeech = vm.TextToSpeech,
                Voice = vm.Voice ?? string.Empty,
                OverlayKey = settings.OverlayKey ?? CheddarChatLiteService.CreateOverlayKey()
            };
            app.SetSettings(newSettings);
            await _appService.UpdateOrCreateApp(app);
            // Open dashboards are told to refresh after the save so they pick up the changed
            // settings.
            _cheddarChatService.RefreshDashboards(app.Id);

            TempData[WellKnownTempData.SuccessMessage] = StringLocalizer["The settings have been updated"].Value;
            return RedirectToAction(nameof(UpdateSettings), new { appId });
        }

        [Authorize(Policy = Policies.CanModifyStoreSettings, AuthenticationSchemes = AuthenticationSchemes.Cookie)]
        [HttpGet("{appId}/settings/cheddarchat/alerts")]
        public async Task<IActionResult> Alerts(string appId, int skip = 0, int count = 50)
        {
            var app = GetCurrentApp();
            if (app is null)
                return NotFound();

            // The overlay URL below needs a key, so an app without one gets it generated and saved
            // here once.
            var settings = app.GetSettings<CheddarChatLiteSettings>();
            if (string.IsNullOrEmpty(settings.OverlayKey))
            {
                settings.OverlayKey = CheddarChatLiteService.CreateOverlayKey();
                app.SetSettings(settings);
                await _appService.UpdateOrCreateApp(app);
            }

            // Finds settled invoices carrying this app's search term, including archived ones, one
            // page at a time through skip and count.
            var invoices = await _invoiceRepository.GetInvoices(new InvoiceQuery
            {
                StoreId = new[] { app.StoreDataId },
                TextSearch = AppService.GetAppSearchTerm(app),
                Status = new[] { InvoiceStatus.Settled.ToString() },
                IncludeArchived = true,
                Skip = skip,
                Take = count
            });

            // GetDonation can return null, and OfType drops those results, so a page may list
            // fewer donations than count.
            var vm = new AlertsViewModel
            {
                AppId = app.Id,
                AutoPlay = settings.AutoPlay,
                OverlayCount = _cheddarChatService.GetOverlayCount(app.Id),
                OverlayUrl = Url.Action(nameof(Overlay), "UICheddarChatLite",
                    new { appId = app.Id, key = settings.OverlayKey }, Request.Scheme),
                Donations = invoices.Select(CheddarChatLiteService.GetDonation).OfType<Donation>().ToList(),
                Skip = skip,
                Count = count
            };

            // AJAX requests get only the list partial, which lets the page update the list in
            // place, while other requests get the full page.
            return Request.Headers["X-Requested-With"] == "XMLHttpRequest"
                ? PartialView("_AlertsList", vm)
                : View(vm);
        }

        [Authorize(Policy = Policies.CanModifyStoreSettings, AuthenticationSchemes = AuthenticationSchemes.Cookie)]
        [HttpPost("{appId}/settings/cheddarchat/alerts/{invoiceId}/play")]
        public async Task<IActionResult> PlayAlert(string appId, string invoiceId, int? skip, int? count)
        {
            var app = GetCurrentApp();
            if (app is null)
                return NotFound();

            // Holds the donation parsed from the invoice, and it is set inside the check below
            // only when all earlier conditions pass.
            var invoice = await _invoiceRepository.GetInvoice(invoiceId);
            Donation? donation = null;
            // The invoice must exist, belong to this store, be settled, carry this app's internal
            // tag and hold donation data, and any failure returns 404. Because || stops at the
            // first true test, GetDonation runs only on an invoice that passed the other tests.
            if (invoice is null ||
                invoice.StoreId != app.StoreDataId ||
                invoice.Status != InvoiceStatus.Settled ||
                !AppService.GetAppInternalTags(invoice).Contains(app.Id) ||
                (donation = CheddarChatLiteService.GetDonation(invoice)) is null)
                return NotFound();

            // A false result from the service leads to the message saying no overlay is connected.
            if (await _cheddarChatService.PlayAlert(app, donation))
                TempData[WellKnownTempData.SuccessMessage] = StringLocalizer["The alert has been sent to the overlay"].Value;
            else
                SetNoOverlayError();

            // Passing skip and count back returns the admin to the same page of the list.
            return RedirectToAction(nameof(Alerts), new { appId, skip, count });
        }

        [Authorize(Policy = Policies.CanModifyStoreSettings, AuthenticationSchemes = AuthenticationSchemes.Cookie)]
        [HttpPost("{appId}/settings/cheddarchat/alerts/test")]
        public IActionResult TestAlert(string appId)
        {
            var app = GetCurrentApp();
            if (app is null)
                return NotFound();

            // Sends a sample alert, so playback can be checked without a paid invoice.
            if (_cheddarChatService.PlayTestAlert(app))
                TempData[WellKnownTempData.SuccessMessage] = StringLocalizer["A test alert has been sent to the overlay"].Value;
            else
                SetNoOverlayError();

            return RedirectToAction(nameof(Alerts), new { appId });
        }

        [Authorize(Policy = Policies.CanModifyStoreSettings, AuthenticationSchemes = AuthenticationSchemes.Cookie)]
        [HttpPost("{appId}/settings/cheddarchat/alerts/skip")]
        public IActionResult SkipAlert(string appId)
        {
            var app = GetCurrentApp();
            if (app is null)
                return NotFound();

            // Asks the service to skip the current alert, and a false result shows the no-overlay
            // message.
            if (_cheddarChatService.SkipAlert(app.Id))
                TempData[WellKnownTempData.SuccessMessage] = StringLocalizer["The current alert has been skipped"].Value;
            else
                SetNoOverlayError();

            return RedirectToAction(nameof(Alerts), new { appId });
        }

        [Authorize(Policy = Policies.CanModifyStoreSettings, AuthenticationSchemes = AuthenticationSchemes.Cookie)]
        [HttpPost("{appId}/settings/cheddarchat/alerts/autoplay")]
        public async Task<IActionResult> SetAutoPlay(string appId, bool autoPlay)
        {
            var app = GetCurrentApp();
            if (app is null)
                return NotFound();

            // Only the autoplay flag changes, and all other saved settings are kept as they are.
            var settings = app.GetSettings<CheddarChatLiteSettings>();
            settings.AutoPlay = autoPlay;
            app.SetSettings(settings);
            await _appService.UpdateOrCreateApp(app);
            // Open dashboards refresh so their autoplay state matches the saved value.
            _cheddarChatService.RefreshDashboards(app.Id);

            TempData[WellKnownTempData.SuccessMessage] = autoPlay
                ? StringLocalizer["New CheddarChats will play automatically"].Value
                : StringLocalizer["New CheddarChats need to be played manually"].Value;
            return RedirectToAction(nameof(Alerts), new { appId });
        }

        [Authorize(Policy = Policies.CanModifyStoreSettings, AuthenticationSchemes = AuthenticationSchemes.Cookie)]
        [HttpPost("{appId}/settings/cheddarchat/alerts/overlay-url")]
        public async Task<IActionResult> ResetOverlayUrl(string appId)
        {
            var app = GetCurrentApp();
            if (app is null)
                return NotFound();

            var settings = app.GetSettings<CheddarChatLiteSettings>();
            // A new key makes the old overlay URL fail the key check in Overlay and OverlaySocket.
            settings.OverlayKey = CheddarChatLiteService.CreateOverlayKey();
            app.SetSettings(settings);
            await _appService.UpdateOrCreateApp(app);
            // The key is checked only when a socket connects, so overlays already connected with
            // the old key are dropped here.
            _cheddarChatService.DisconnectOverlays(app.Id);

            TempData[WellKnownTempData.SuccessMessage] = StringLocalizer["The overlay URL has been reset. Update the browser source in OBS with the new URL."].Value;
            return RedirectToAction(nameof(Alerts), new { appId });
        }

        [Authorize(Policy = Policies.CanModifyStoreSettings, AuthenticationSchemes = AuthenticationSchemes.Cookie)]
        [HttpGet("{appId}/settings/cheddarchat/alerts/ws")]
        public async Task<IActionResult> AlertsSocket(string appId, CancellationToken cancellationToken)
        {
            var app = GetCurrentApp();
            // Plain HTTP requests to this endpoint get 404, just like an unknown app.
            if (app is null || !HttpContext.WebSockets.IsWebSocketRequest)
                return NotFound();

            var socket = await HttpContext.WebSockets.AcceptWebSocketAsync();
            // The request stays open while the service runs the socket, and EmptyResult is
            // returned afterwards because the socket already holds the response.
            await _cheddarChatService.RunDashboardSocket(app.Id, socket, cancellationToken);
            return new EmptyResult();
        }

        /// <summary>
        /// The bare "/" route applies only when DomainMappingConstraint matches, so the public page
        /// can be served at the root of a mapped domain.
        /// </summary>
        [HttpGet("/")]
        [HttpGet("/apps/{appId}/cheddarchat")]
        [DomainMappingConstraint("CheddarChatLite")]
        [XFrameOptions(XFrameOptionsAttribute.XFrameOptions.Unset)]
        public async Task<IActionResult> Public(string appId)
        {
            var app = await _appService.GetApp(appId, "CheddarChatLite", true, false);
            if (app is null)
                return NotFound();

            // Starts with an empty donation, so the form opens with no values filled in.
            var vm = await GetPublicViewModel(app, new DonationViewModel());
            return View(vm);
        }

        /// <summary>
        /// No antiforgery check, open CORS and a per-address rate limit let forms on other sites
        /// post donations while limiting how fast one address can create invoices.
        /// </summary>
        [HttpPost("/")]
        [HttpPost("/apps/{appId}/cheddarchat")]
        [IgnoreAntiforgeryToken]
        [EnableCors(CorsPolicies.All)]
        [DomainMappingConstraint("CheddarChatLite")]
        [RateLimitsFilter(ZoneLimits.PublicInvoices, Scope = RateLimitsScope.RemoteAddress)]
        [XFrameOptions(XFrameOptionsAttribute.XFrameOptions.Unset)]
        public async Task<IActionResult> Public(string appId, DonationViewModel donation)
        {
            var app = await _appService.GetApp(appId, "CheddarChatLite", true, false);
            if (app is null)
                return NotFound();

            // Binding can leave the parameter null, so an empty model lets the checks below run.
            donation ??= new DonationViewModel();
            var settings = app.GetSettings<CheddarChatLiteSettings>();
            var name = donation.Name?.Trim();
            // CRLF becomes LF before the length check, so one line break counts as one character:
            // "a\r\nb" becomes "a\nb", which is length 3.
            var message = donation.Message?.Replace("\r\n", "\n").Trim();
            // Amounts of zero or below are always rejected, and the minimum applies only when
            // MinAmount is set above zero. With MinAmount 5 and an amount of 3, the error shows 5
            // formatted with the currency symbol.
            if (donation.Amount <= 0)
            {
                ModelState.AddModelError("Donation.Amount", StringLocalizer["Please enter an amount"]);
            }
            else if (settings.MinAmount > 0 && donation.Amount < settings.MinAmount)
            {
                ModelState.AddModelError("Donation.Amount", StringLocalizer["The minimum amount is {0}", _displayFormatter.Currency(settings.MinAmount, settings.Currency, DisplayFormatter.CurrencyFormat.Symbol)]);
            }

            // A null message makes the ?. comparison false, so it passes here and is caught by the
            // empty-message check below.
            if (message?.Length > settings.MaxMessageLength)
            {
                ModelState.AddModelError("Donation.Message", StringLocalizer["The message must not be longer than {0} characters", settings.MaxMessageLength]);
            }

            // An empty or missing message also shows the form again, even though no model error is
            // added for it.
            if (!ModelState.IsValid || string.IsNullOrEmpty(message))
            {
                var vm = await GetPublicViewModel(app, donation);
                return View(vm);
            }

            try
            {
                // The form's own URL serves as both the order URL and the checkout redirect, so
                // the payer comes back to the donation page.
                var orderUrl = Request.GetDisplayUrl();
                var invoiceMetadata = new InvoiceMetadata
                {
                    ItemCode = "cheddarchat",
                    ItemDesc = GetTitle(settings, app.StoreData),
                    OrderId = AppService.GetRandomOrderId(16),
                    OrderUrl = orderUrl
                };
                // The trimmed name and normalized message go into the invoice metadata under the
                // "cheddarChat" key.
                invoiceMetadata.SetAdditionalData("cheddarChat", CheddarChatLiteService.CreateMetadata(name, message));
                var invoiceRequest = new CreateInvoiceRequest
                {
                    Amount = donation.Amount,
                    Currency = settings.Currency,
                    Metadata = invoiceMetadata.ToJObject(),
                    Checkout = new CreateInvoiceRequest.CheckoutOptions
                    {
                        RedirectURL = orderUrl
                    },
                    AdditionalSearchTerms = new[] { AppService.GetAppSearchTerm(app) }
                };
                var invoice = await _invoiceController.CreateInvoiceCoreRaw(invoiceRequest, app.StoreData,
                    Request.GetAbsoluteRoot(),
                    new List<string> { AppService.GetAppInternalTag(app.Id) });
                // Success sends the payer straight to the standard invoice checkout page.
                return RedirectToAction(nameof(UIInvoiceController.Checkout), "UIInvoice", new { invoiceId = invoice.Id });
            }
            catch (BitpayHttpException e)
            {
                // The error text is shown as HTML with its newlines turned into <br />, and the
                // redirect goes to the same path, which drops any query string.
                TempData.SetStatusMessageModel(new StatusMessageModel
                {
                    Html = e.Message.Replace("\n", "<br />", StringComparison.OrdinalIgnoreCase),
                    Severity = StatusMessageModel.StatusSeverity.Error,
                    AllowDismiss = true
                });
                return LocalRedirect(Request.PathBase + Request.Path);
            }
        }

        [HttpGet("/apps/{appId}/cheddarchat/overlay/{key}")]
        public async Task<IActionResult> Overlay(string appId, string key)
        {
            var app = await _appService.GetApp(appId, "CheddarChatLite", true, false);
            if (app is null)
                return NotFound();

            var settings = app.GetSettings<CheddarChatLiteSettings>();
            // A wrong key returns the same 404 as a missing app.
            if (!CheddarChatLiteService.IsOverlayKeyValid(settings, key))
                return NotFound();

            // The store brand color is used only when it is set and passes ColorPalette.IsValid.
            var brandColor = app.StoreData.GetStoreBlob().BrandColor;
            var vm = new OverlayViewModel
            {
                Title = GetTitle(settings, app.StoreData),
                SocketUrl = Url.Action(nameof(OverlaySocket), new { appId = app.Id, key }),
                ImageUrl = settings.AlertImageUrl,
                Voice = settings.TextToSpeech && CheddarChatLiteVoices.IsValid(settings.Voice) ? settings.Voice : null,
                AccentColor = !string.IsNullOrEmpty(brandColor) && ColorPalette.IsValid(brandColor) ? brandColor : DefaultAccentColor
            };
            return View(vm);
        }

        [HttpGet("/apps/{appId}/cheddarchat/overlay/{key}/ws")]
        public async Task<IActionResult> OverlaySocket(string appId, string key, CancellationToken cancellationToken)
        {
            // The WebSocket check runs first, so plain HTTP requests never reach the app lookup.
            if (!HttpContext.WebSockets.IsWebSocketRequest)
                return NotFound();

            var app = await _appService.GetApp(appId, "CheddarChatLite", false, false);
            // The key is checked again at connect time, because the socket URL can be requested
            // without loading the overlay page.
            if (app is null || !CheddarChatLiteService.IsOverlayKeyValid(app.GetSettings<CheddarChatLiteSettings>(), key))
                return NotFound();

            var socket = await HttpContext.WebSockets.AcceptWebSocketAsync();
            await _cheddarChatService.RunOverlaySocket(app.Id, socket, cancellationToken);
            return new EmptyResult();
        }

        /// <summary>
        /// Both Public actions use this, and it passes the posted donation back so a rejected form
        /// keeps what the visitor typed.
        /// </summary>
        private async Task<PublicViewModel> GetPublicViewModel(AppData app, DonationViewModel donation)
        {
            var settings = app.GetSettings<CheddarChatLiteSettings>();
            var vm = new PublicViewModel
            {
                AppId = app.Id,
                StoreName = app.StoreData.StoreName,
                Title = GetTitle(settings, app.StoreData),
                Description = settings.Description,
                Currency = settings.Currency,
                ButtonText = settings.ButtonText,
                ShowHeader = settings.ShowHeader,
                MinAmount = settings.MinAmount,
                MaxMessageLength = settings.MaxMessageLength,
                StoreBranding = await StoreBrandingViewModel.CreateAsync(Request, _uriResolver, app.StoreData.GetStoreBlob()),
                Donation = donation
            };
            return vm;
        }

        private void SetNoOverlayError()
        {
            TempData[WellKnownTempData.ErrorMessage] = StringLocalizer["No overlay is connected. Add the overlay URL as a browser source in OBS."].Value;
        }

        private static bool IsHttpUrl(string url)
        {
            return Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) &&
                   (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);
        }

        private static string GetStoreDefaultCurrencyIfEmpty(StoreBlob storeBlob, string currency)
        {
            if (string.IsNullOrWhiteSpace(currency))
                currency = storeBlob.DefaultCurrency;

            return currency.Trim().ToUpperInvariant();
        }

        private static string GetTitle(CheddarChatLiteSettings settings, StoreData store)
        {
            // A blank or whitespace-only title falls back to the store name, and the settings
            // form, public page, overlay and invoice description all use this.
            return string.IsNullOrWhiteSpace(settings.Title) ? store.StoreName : settings.Title;
        }

        private async Task<AppData?> GetStoreApp(string storeId)
        {
            // The context is disposed when the method returns, and the returned entity is not
            // tracked by any live context.
            await using var ctx = _dbContextFactory.CreateContext();
            // Picks the oldest app of this type for the store, archived or not, or returns null
            // when there is none.
            return await ctx.Apps
                .Where(app => app.StoreDataId == storeId && app.AppType == "CheddarChatLite")
                .OrderBy(app => app.Created)
                .FirstOrDefaultAsync();
        }

        private static string GetSearchTerm(AppData app)
        {
            // Builds the "appid:" search string that the settings view receives.
            return $"appid:{app.Id}";
        }

        private StoreData? GetCurrentStore()
        {
            // Reads the store that the request pipeline placed on the HttpContext, or null when
            // there is none.
            return HttpContext.GetStoreDataOrNull();
        }

        private AppData? GetCurrentApp()
        {
            var app = HttpContext.GetAppDataOrNull();
            // An app of any other type is treated as missing, so settings routes called with
            // another app's id return 404.
            return app?.AppType == "CheddarChatLite" ? app : null;
        }
    }
}
