/*
 * An immutable request carrying one counter change: an identifier, a component key, a counter
 * type, a decimal delta, a reason and two optional Guids. Because it is a record, two requests are
 * equal when all seven properties are equal, and `with` copies can change any of them. The
 * constructor and Deconstruct use the same parameter order, so a request can be built and taken
 * apart positionally.
 */
using System;

namespace NorraTia.Shared.Backshop
{
    public sealed record BackshopFieldCounterRequest
    {
        /// <summary>
        /// Copies each argument into its property without checking it, so null strings and an empty
        /// RequestId are kept as given.
        /// </summary>
        public BackshopFieldCounterRequest(Guid RequestId, string ComponentKey, string CounterType, decimal Delta, string Reason, Guid? RollingStockId, Guid? WorkLocationId)
        {
            this.RequestId = RequestId;
            this.ComponentKey = ComponentKey;
            this.CounterType = CounterType;
            this.Delta = Delta;
            this.Reason = Reason;
            this.RollingStockId = RollingStockId;
            this.WorkLocationId = WorkLocationId;
        }

        public Guid RequestId { get; init; }
        public string ComponentKey { get; init; }
        public string CounterType { get; init; }
        /// <summary>
        /// The sign of Delta is not checked, so negative and zero values pass through.
        /// </summary>
        public decimal Delta { get; init; }
        public string Reason { get; init; }
        public Guid? RollingStockId { get; init; }
        public Guid? WorkLocationId { get; init; }

        /// <summary>
        /// Outputs keep the constructor's order, so `var (id, key, type, delta, reason, stock,
        /// location) = request` works.
        /// </summary>
        public void Deconstruct(out Guid RequestId, out string ComponentKey, out string CounterType, out decimal Delta, out string Reason, out Guid? RollingStockId, out Guid? WorkLocationId)
        {
            RequestId = this.RequestId;
            ComponentKey = this.ComponentKey;
            CounterType = this.CounterType;
            Delta = this.Delta;
            Reason = this.Reason;
            RollingStockId = this.RollingStockId;
            WorkLocationId = this.WorkLocationId;
        }
    }
}
