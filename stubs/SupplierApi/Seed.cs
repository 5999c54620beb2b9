// Stand-in for the supplier API, which can't be had: the shape of seed.json, its starting data.
using System.Text.Json;

namespace SupplierApi;

internal sealed class Seed
{
    public List<Account> Accounts { get; set; } = new();
    public List<Order> Orders { get; set; } = new();
    public List<string> Slots { get; set; } = new();

    public static Seed Load(string path) =>
        JsonSerializer.Deserialize<Seed>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower })
        ?? throw new InvalidDataException("seed.json is empty.");
}

internal sealed class Account
{
    public string Phone { get; set; } = "";
    public string Password { get; set; } = "";
    public bool SmsRequired { get; set; }
    public SupplierUser User { get; set; } = new();
}

internal sealed class SupplierUser
{
    public long Id { get; set; }
    public long SupplierId { get; set; }
    public string SupplierNo { get; set; } = "";
    public string SupplierName { get; set; } = "";
    public string Username { get; set; } = "";
    public string RealName { get; set; } = "";
    public string RoleCode { get; set; } = "";
    public string Status { get; set; } = "";
}

internal sealed class Order
{
    public long Id { get; set; }
    public string OrderNo { get; set; } = "";
    public string SupplierOrderNo { get; set; } = "";
    public string ProductName { get; set; } = "";
    public int Quantity { get; set; }
    public string SupplierAssignmentStatus { get; set; } = "";
    public string MergeGroup { get; set; } = "";
    public List<Shipment> Shipments { get; set; } = new();
    public List<OrderFile> Files { get; set; } = new();
}

internal sealed class Shipment
{
    public string TrackingNo { get; set; } = "";
    public string ShipmentStatus { get; set; } = "";
    public int PrintCount { get; set; }
    public List<string> PrintTimes { get; set; } = new();
}

internal sealed class OrderFile
{
    public long Id { get; set; }
    public string FileName { get; set; } = "";
    public string FileType { get; set; } = "";
    public string Status { get; set; } = "";
    public int PrintCopies { get; set; }
}
