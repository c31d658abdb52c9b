// Stand-in of BTCPay Server: invoices in memory, and a checkout whose Pay button stands in for a payment.
using System.Collections.Concurrent;
using BTCPayServer.Client.Models;
using BTCPayServer.Data;
using BTCPayServer.Events;
using BTCPayServer.Services.Invoices;
using Microsoft.AspNetCore.Mvc;

namespace BTCPayServer.Services.Invoices
{
    public class InvoiceEntity
    {
        public string Id, StoreId, Currency, RedirectURL;
        public InvoiceStatus Status;
        public decimal Price;
        public InvoiceMetadata Metadata;
        public List<string> InternalTags;
        public string[] AdditionalSearchTerms;
        public DateTimeOffset InvoiceTime;
        public bool Archived;
    }

    public class InvoiceQuery
    {
        public string[] StoreId, Status;
        public string TextSearch;
        public bool IncludeArchived;
        public int Skip, Take;
    }

    public class InvoiceRepository
    {
        private readonly ConcurrentDictionary<string, InvoiceEntity> _invoices = new();

        public void Add(InvoiceEntity invoice) => _invoices[invoice.Id] = invoice;

        public Task<InvoiceEntity> GetInvoice(string id) => Task.FromResult(_invoices.GetValueOrDefault(id));

        /// <summary>
        /// Unlike BTCPay Server's query, which skips unset filters, this stub always applies every
        /// filter: StoreId and Status must be set, and TextSearch must equal one of the invoice's
        /// search terms exactly.
        /// </summary>
        public Task<InvoiceEntity[]> GetInvoices(InvoiceQuery q) => Task.FromResult(_invoices.Values
            .Where(i => q.StoreId.Contains(i.StoreId) && i.AdditionalSearchTerms.Contains(q.TextSearch)
                && q.Status.Contains(i.Status.ToString()) && (q.IncludeArchived || !i.Archived))
            .OrderByDescending(i => i.InvoiceTime).Skip(q.Skip).Take(q.Take).ToArray());
    }
}

namespace BTCPayServer.Events
{
    public record InvoiceEvent(InvoiceEntity Invoice, string Name);
}

namespace BTCPayServer.Controllers
{
    public class UIInvoiceController(InvoiceRepository invoiceRepository, EventAggregator eventAggregator) : Controller
    {
        [NonAction]
        public Task<InvoiceEntity> CreateInvoiceCoreRaw(CreateInvoiceRequest invoice, StoreData store, string serverUrl, List<string> additionalTags)
        {
            if (store.PaymentMethod == null)
                throw new BitpayHttpException("No payment method is set up for this store.");
            // A null Amount throws here, whereas BTCPay Server creates a top-up invoice whose
            // amount the payer chooses.
            var entity = new InvoiceEntity
            {
                Id = Services.Apps.AppService.GetRandomOrderId(22), StoreId = store.Id, Price = invoice.Amount.Value,
                Currency = invoice.Currency, Metadata = InvoiceMetadata.FromJObject(invoice.Metadata), InternalTags = additionalTags,
                AdditionalSearchTerms = invoice.AdditionalSearchTerms, InvoiceTime = DateTimeOffset.UtcNow, RedirectURL = invoice.Checkout.RedirectURL
            };
            invoiceRepository.Add(entity);
            return Task.FromResult(entity);
        }

        [HttpGet("/i/{invoiceId}")]
        public async Task<IActionResult> Checkout(string invoiceId) =>
            await invoiceRepository.GetInvoice(invoiceId) is { } invoice
                ? Content($"<p>{invoice.Price} {invoice.Currency}, {invoice.Status}</p><form method=post><button>Pay</button></form>", "text/html")
                : NotFound();

        [HttpPost("/i/{invoiceId}")]
        public async Task<IActionResult> Pay(string invoiceId)
        {
            if (await invoiceRepository.GetInvoice(invoiceId) is not { Status: InvoiceStatus.New } invoice)
                return NotFound();
            // The invoice goes straight from New to Settled with a single event, while BTCPay
            // Server settles only after a payment is received and confirmed.
            invoice.Status = InvoiceStatus.Settled;
            eventAggregator.Publish(new InvoiceEvent(invoice, "invoice_settled"));
            return Redirect(invoice.RedirectURL);
        }
    }
}
