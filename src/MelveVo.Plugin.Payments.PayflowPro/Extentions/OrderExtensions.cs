/*
 * Adds two helpers to orders that reach platform services through the engine's service locator.
 * One saves a gateway response as an internal order note. The other checks that every recurring
 * product in the order uses the same recurring schedule, and returns that schedule.
 */
using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PayflowPro.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;
using Nop.Core.Infrastructure;
using Nop.Services.Catalog;
using Nop.Services.Localization;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Payments.PayflowPro.Extentions;

public static class OrderExtensions
{
    /// <summary>
    /// Each property calls EngineContext.Current.Resolve again on every access, so these static
    /// members hold no state of their own.
    /// </summary>
    private static IOrderService _orderService => EngineContext.Current.Resolve<IOrderService>();
    private static IProductService _productService => EngineContext.Current.Resolve<IProductService>();
    private static ILocalizationService _localizationService => EngineContext.Current.Resolve<ILocalizationService>();

    /// <summary>
    /// Save PayflowProResponce
    /// </summary>
    /// <param name="order">An order item</param>
    /// <param name="payflowProResponce">PayflowPro Responce</param>
    public static async Task SavePayflowProResponceAsync(this Order order, PayflowProResponce payflowProResponce)
    {
        // The note is hidden from the customer. Its text is whatever the response's ToString
        // produces.
        var orderNote = new OrderNote
        {
            OrderId = order.Id,
            Note = payflowProResponce.ToString(),
            DisplayToCustomer = false,
            CreatedOnUtc = DateTime.UtcNow
        };
        await _orderService.InsertOrderNoteAsync(orderNote);
    }

    /// <summary>
    /// Get recurring cycle info
    /// </summary>
    /// <param name="order">An order item</param>
    /// <returns>Error, Cycle Length, Cycle Period, Total cycles</returns>
    public static async Task<(string Error, int CycleLength, RecurringProductCyclePeriod CyclePeriod, int TotalCycles)> GetRecurringCycleInfoAsync(this Order order)
    {
        // These defaults are returned when no item is recurring: an empty error, length 0, Days,
        // and 0 total cycles.
        var error = string.Empty;
        var cycleLength = 0;
        var cyclePeriod = RecurringProductCyclePeriod.Days;
        var totalCycles = 0;
        // These trackers stay null until the first recurring product is seen. Every later
        // recurring product must match all three.
        int? _cycleLength = null;
        RecurringProductCyclePeriod? _cyclePeriod = null;
        int? _totalCycles = null;
        var orderItems = await _orderService.GetOrderItemsAsync(order.Id);
        foreach (var orderItem in orderItems)
        {
            var product = await _productService.GetProductByIdAsync(orderItem.ProductId)
                ??
                throw new NopException($"Product '{orderItem.ProductId}' not found");

            // Non-recurring items are ignored, so an order that mixes recurring and normal
            // products is still checked only on its recurring ones.
            if (!product.IsRecurring)
                continue;

            //cycle length
            error = await _localizationService.GetResourceAsync("Plugins.MelveVo.PayflowPro.Error.CycleInfo");
            // The error text is fetched before the comparisons so that an early return can carry
            // it. The numbers returned with it are still the defaults, not the values seen so far.
            // For example, recurring lengths 30 then 15 return the error with length 0.
            if (_cycleLength.HasValue && _cycleLength.Value != product.RecurringCycleLength)
                return (error, cycleLength, cyclePeriod, totalCycles);
            _cycleLength = product.RecurringCycleLength;

            //cycle period
            if (_cyclePeriod.HasValue && _cyclePeriod.Value != product.RecurringCyclePeriod)
                return (error, cycleLength, cyclePeriod, totalCycles);
            _cyclePeriod = product.RecurringCyclePeriod;

            //total cycles
            if (_totalCycles.HasValue && _totalCycles.Value != product.RecurringTotalCycles)
                return (error, cycleLength, cyclePeriod, totalCycles);
            _totalCycles = product.RecurringTotalCycles;
        }

        // If any recurring product was found, all three trackers were set together, so the Value
        // reads below cannot be null.
        if (!_cycleLength.HasValue)
            return (string.Empty, cycleLength, cyclePeriod, totalCycles);

        cycleLength = _cycleLength.Value;
        cyclePeriod = _cyclePeriod.Value;
        totalCycles = _totalCycles.Value;

        return (string.Empty, cycleLength, cyclePeriod, totalCycles);
    }
}
