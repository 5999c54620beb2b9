/*
 * JSON-bound models for the merge shelf, where items of a merged order wait in a slot until all
 * have arrived. Property names map the server's snake_case fields. MergeShelfCheckIn answers one
 * scanned item, while ShelfBoard lists the slots, and both carry MergeShelfOrder lists for
 * display.
 */
using System.Text.Json.Serialization;

namespace CloudLabelPrinter.App.Models;

// 合单上架对象。
public sealed class MergeShelfOrder
{
    [JsonPropertyName("order_item_id")] public long OrderItemId { get; set; }
    [JsonPropertyName("order_no")] public string OrderNo { get; set; } = "";
    [JsonPropertyName("supplier_order_no")] public string SupplierOrderNo { get; set; } = "";
    [JsonPropertyName("product_name")] public string ProductName { get; set; } = "";
    [JsonPropertyName("arrived")] public bool Arrived { get; set; }
    [JsonPropertyName("current")] public bool Current { get; set; }
    [JsonPropertyName("status_label")] public string StatusLabel { get; set; } = "";
    // 显示时优先供应商单号，回退订单号。
    public string DisplayNo => !string.IsNullOrWhiteSpace(SupplierOrderNo) ? SupplierOrderNo : OrderNo;
    /// <summary>
    /// Unlike DisplayNo, this falls back to placeholder text rather than the order number, so a
    /// missing supplier number is shown as such.
    /// </summary>
    public string SupplierOrderDisplay =>
        !string.IsNullOrWhiteSpace(SupplierOrderNo) ? SupplierOrderNo : "暂无";
    /// <summary>
    /// Example: with a blank supplier number, order number A1 and status label "arrived", this
    /// gives "A1 · arrived".
    /// </summary>
    public string BoardLine => DisplayNo + " · " + StatusLabel;
}

// 卸货架扫货件号的回执：该件是否属于合单且仍需等齐。
public sealed class MergeShelfCheckIn
{
    [JsonPropertyName("applies")] public bool Applies { get; set; }
    [JsonPropertyName("ready")] public bool Ready { get; set; }
    [JsonPropertyName("holding")] public bool Holding { get; set; }
    [JsonPropertyName("reentry_required")] public bool ReentryRequired { get; set; }
    [JsonPropertyName("slot_code")] public string SlotCode { get; set; } = "";
    /// <summary>
    /// Both counts are taken as sent and are not checked against Orders.
    /// </summary>
    [JsonPropertyName("expected_count")] public int ExpectedCount { get; set; }
    [JsonPropertyName("arrived_count")] public int ArrivedCount { get; set; }
    /// <summary>
    /// Starts empty, so a payload without this key yields an empty list rather than null.
    /// </summary>
    [JsonPropertyName("orders")] public List<MergeShelfOrder> Orders { get; set; } = new();
}

public sealed class ShelfBoardSlot
{
    [JsonPropertyName("slot_code")] public string SlotCode { get; set; } = "";
    [JsonPropertyName("state")] public string State { get; set; } = "";
    [JsonPropertyName("state_label")] public string StateLabel { get; set; } = "";
    [JsonPropertyName("progress")] public string Progress { get; set; } = "";
    [JsonPropertyName("orders")] public List<MergeShelfOrder> Orders { get; set; } = new();
}

/// <summary>
/// These counts come from the server and are not recomputed from Slots.
/// </summary>
public sealed class ShelfBoard
{
    [JsonPropertyName("slot_total")] public int SlotTotal { get; set; }
    [JsonPropertyName("available_count")] public int AvailableCount { get; set; }
    [JsonPropertyName("holding_count")] public int HoldingCount { get; set; }
    [JsonPropertyName("ready_count")] public int ReadyCount { get; set; }
    [JsonPropertyName("slots")] public List<ShelfBoardSlot> Slots { get; set; } = new();
}
