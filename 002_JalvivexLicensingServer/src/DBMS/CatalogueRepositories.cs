using Models;
using Npgsql;

namespace DBMS;

/// <summary>Products (table <c>products</c>).</summary>
public class ProductRepository
{
    private const string Columns = "SELECT id, slug, name, uses_client_seats FROM products";
    private readonly SqlRunner _sql;

    internal ProductRepository(SqlRunner sql) => _sql = sql;

    public Product? FindBySlug(string slug)
        => _sql.Single($"{Columns} WHERE slug = @slug", Map, ("slug", slug));

    public Product? Get(Guid id)
        => _sql.Single($"{Columns} WHERE id = @id", Map, ("id", id));

    private static Product Map(NpgsqlDataReader r) => new()
    {
        Id = r.Get<Guid>("id"),
        Slug = r.Get<string>("slug"),
        Name = r.Get<string>("name"),
        UsesClientSeats = r.Get<bool>("uses_client_seats"),
    };
}

/// <summary>Subscriptions with their licence columns (table <c>subscriptions</c>).</summary>
public class SubscriptionRepository
{
    private readonly SqlRunner _sql;

    internal SubscriptionRepository(SqlRunner sql) => _sql = sql;

    public Subscription? Get(Guid id)
        => _sql.Single(
            """
            SELECT id, id_product, name, start_date, end_date, suspension_status, auto_renewal,
                   license_level, user_licenses, device_licenses, hub_licenses, license_start_date, license_end_date
            FROM subscriptions WHERE id = @id
            """,
            r => new Subscription
            {
                Id = r.Get<Guid>("id"),
                IdProduct = r.Get<Guid>("id_product"),
                Name = r.GetStringOrNull("name"),
                StartDate = r.Get<DateTime>("start_date"),
                EndDate = r.GetOrNull<DateTime>("end_date"),
                SuspensionStatus = (SuspensionStatus)r.Get<int>("suspension_status"),
                AutoRenewal = r.Get<bool>("auto_renewal"),
                SubscriptionLicense = new SubscriptionLicense
                {
                    LicenseLevel = r.Get<string>("license_level"),
                    UserLicenses = r.Get<int>("user_licenses"),
                    DeviceLicenses = r.Get<int>("device_licenses"),
                    HubLicenses = r.Get<int>("hub_licenses"),
                    StartDate = r.GetOrNull<DateTime>("license_start_date") ?? default,
                    EndDate = r.GetOrNull<DateTime>("license_end_date"),
                },
            },
            ("id", id));
}

/// <summary>Per-product hub revalidation policy (table <c>product_hub_license_policies</c>).</summary>
public class ProductHubLicensePolicyRepository
{
    private readonly SqlRunner _sql;

    internal ProductHubLicensePolicyRepository(SqlRunner sql) => _sql = sql;

    public ProductHubLicensePolicy? FindByIdProduct(Guid idProduct)
        => _sql.Single(
            """
            SELECT id_product, revalidation_mode, validation_ttl_minutes, refresh_skew_minutes,
                   grace_period_minutes, reminder_interval_minutes
            FROM product_hub_license_policies WHERE id_product = @idProduct
            """,
            r => new ProductHubLicensePolicy
            {
                IdProduct = r.Get<Guid>("id_product"),
                RevalidationMode = (HubLicenseRevalidationMode)r.Get<int>("revalidation_mode"),
                ValidationTtlMinutes = r.GetOrNull<int>("validation_ttl_minutes"),
                RefreshSkewMinutes = r.GetOrNull<int>("refresh_skew_minutes"),
                GracePeriodMinutes = r.GetOrNull<int>("grace_period_minutes"),
                ReminderIntervalMinutes = r.GetOrNull<int>("reminder_interval_minutes"),
            },
            ("idProduct", idProduct));
}

/// <summary>Named licence values shown for a product (table <c>product_custom_license_fields</c>).</summary>
public class ProductCustomLicenseFieldRepository
{
    private readonly SqlRunner _sql;

    internal ProductCustomLicenseFieldRepository(SqlRunner sql) => _sql = sql;

    public List<ProductCustomLicenseField> ListByProduct(Guid idProduct)
        => _sql.Query(
            "SELECT id, id_product, name, value FROM product_custom_license_fields WHERE id_product = @idProduct ORDER BY name, id",
            r => new ProductCustomLicenseField
            {
                Id = r.Get<Guid>("id"),
                IdProduct = r.Get<Guid>("id_product"),
                Name = r.Get<string>("name"),
                Value = r.Get<string>("value"),
            },
            ("idProduct", idProduct));
}
