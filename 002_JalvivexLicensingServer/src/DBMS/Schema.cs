/*
 * Holds the full DDL script that DBAccess.OpenConnection runs under an advisory lock each time it
 * opens or reopens the pool. Each statement uses IF NOT EXISTS, so rerunning it against an
 * existing database changes nothing. For the same reason, a column added to an existing CREATE
 * TABLE will not appear in a table that already exists. This server's tables take ids from the
 * inserting code and add a seq identity column, which the repositories use to break created_at
 * ties.
 */
namespace DBMS;

/// <summary>
/// The licensing schema, created by <see cref="DBAccess.OpenConnection"/> when missing. Users, products,
/// subscriptions (with their licence columns), access rows and product policies/fields are written by the
/// billing side; the other tables belong to this server. Every statement is idempotent.
/// </summary>
internal static class Schema
{
    /// <summary>Key of the advisory lock that serializes concurrent schema creation.</summary>
    public const long CreationLockKey = 0x4A4C5F534348454D; // "JL_SCHEM"

    /// <summary>
    /// Billing-side tables default their ids to gen_random_uuid(). The partial unique indexes on
    /// released_at and deleted_at give the one-active-row rules for bindings and endpoints.
    /// licensing_audit declares no foreign keys, so its rows do not depend on the referenced rows
    /// existing. The composite key of licensing_attach_rate_limits is the conflict target of the
    /// attempt upsert.
    /// </summary>
    public const string Sql = """
        CREATE EXTENSION IF NOT EXISTS pgcrypto;

        CREATE TABLE IF NOT EXISTS users (
            id                uuid PRIMARY KEY DEFAULT gen_random_uuid(),
            email             text NOT NULL,
            password_hash     text,
            recovery_secret   bytea,
            last_login_ip     text,
            session_signature text,
            created_at        timestamptz NOT NULL DEFAULT now()
        );
        CREATE UNIQUE INDEX IF NOT EXISTS ux_users_email ON users (lower(email));

        CREATE TABLE IF NOT EXISTS products (
            id                uuid PRIMARY KEY DEFAULT gen_random_uuid(),
            slug              text NOT NULL UNIQUE,
            name              text NOT NULL DEFAULT '',
            uses_client_seats boolean NOT NULL DEFAULT false
        );

        CREATE TABLE IF NOT EXISTS product_hub_license_policies (
            id_product                uuid PRIMARY KEY REFERENCES products (id),
            revalidation_mode         integer NOT NULL DEFAULT 0,
            validation_ttl_minutes    integer,
            refresh_skew_minutes      integer,
            grace_period_minutes      integer,
            reminder_interval_minutes integer
        );

        CREATE TABLE IF NOT EXISTS product_custom_license_fields (
            id         uuid PRIMARY KEY DEFAULT gen_random_uuid(),
            id_product uuid NOT NULL REFERENCES products (id),
            name       text NOT NULL,
            value      text NOT NULL DEFAULT ''
        );
        CREATE INDEX IF NOT EXISTS ix_product_custom_license_fields_product
            ON product_custom_license_fields (id_product);

        CREATE TABLE IF NOT EXISTS subscriptions (
            id                 uuid PRIMARY KEY DEFAULT gen_random_uuid(),
            id_product         uuid NOT NULL REFERENCES products (id),
            name               text,
            start_date         timestamptz NOT NULL,
            end_date           timestamptz,
            suspension_status  integer NOT NULL DEFAULT 0,
            auto_renewal       boolean NOT NULL DEFAULT false,
            license_level      text NOT NULL DEFAULT '',
            user_licenses      integer NOT NULL,
            device_licenses    integer NOT NULL,
            hub_licenses       integer NOT NULL,
            license_start_date timestamptz,
            license_end_date   timestamptz
        );

        CREATE TABLE IF NOT EXISTS user_access (
            id_user         uuid NOT NULL REFERENCES users (id),
            id_subscription uuid NOT NULL REFERENCES subscriptions (id),
            access_level    integer NOT NULL DEFAULT 0,
            PRIMARY KEY (id_user, id_subscription)
        );

        CREATE TABLE IF NOT EXISTS hub_bindings (
            id                  uuid PRIMARY KEY,
            seq                 bigint GENERATED ALWAYS AS IDENTITY,
            id_subscription     uuid NOT NULL REFERENCES subscriptions (id),
            hub_instance_id     text NOT NULL,
            hub_install_id      text,
            id_user             uuid NOT NULL,
            hub_credential_hash text NOT NULL,
            binding_version     text NOT NULL,
            bound_ip_address    text,
            bound_at            timestamptz NOT NULL DEFAULT now(),
            released_at         timestamptz,
            released_by_user_id uuid
        );
        CREATE UNIQUE INDEX IF NOT EXISTS ux_hub_bindings_active_instance
            ON hub_bindings (id_subscription, hub_instance_id) WHERE released_at IS NULL;

        CREATE TABLE IF NOT EXISTS client_attach_grants (
            id                 uuid PRIMARY KEY,
            seq                bigint GENERATED ALWAYS AS IDENTITY,
            id_hub_binding     uuid NOT NULL REFERENCES hub_bindings (id),
            id_subscription    uuid NOT NULL REFERENCES subscriptions (id),
            grant_scope        text NOT NULL,
            secret_hash        text NOT NULL UNIQUE,
            token_format       text NOT NULL,
            label              text,
            max_uses           integer,
            use_count          integer NOT NULL DEFAULT 0,
            expires_at         timestamptz NOT NULL,
            revoked_at         timestamptz,
            created_by_user_id uuid,
            created_at         timestamptz NOT NULL DEFAULT now()
        );
        CREATE INDEX IF NOT EXISTS ix_client_attach_grants_hub_binding ON client_attach_grants (id_hub_binding);
        CREATE INDEX IF NOT EXISTS ix_client_attach_grants_subscription ON client_attach_grants (id_subscription);

        CREATE TABLE IF NOT EXISTS endpoints (
            id              uuid PRIMARY KEY,
            seq             bigint GENERATED ALWAYS AS IDENTITY,
            id_subscription uuid NOT NULL REFERENCES subscriptions (id),
            machine_id      text NOT NULL,
            signature       text NOT NULL,
            id_hub_binding  uuid REFERENCES hub_bindings (id),
            kind            text NOT NULL,
            version         text NOT NULL,
            created_at      timestamptz NOT NULL DEFAULT now(),
            deleted_at      timestamptz
        );
        CREATE UNIQUE INDEX IF NOT EXISTS ux_endpoints_active_machine ON endpoints (machine_id) WHERE deleted_at IS NULL;
        CREATE INDEX IF NOT EXISTS ix_endpoints_subscription ON endpoints (id_subscription);
        CREATE INDEX IF NOT EXISTS ix_endpoints_hub_binding ON endpoints (id_hub_binding);

        CREATE TABLE IF NOT EXISTS licensing_audit (
            id                uuid PRIMARY KEY,
            seq               bigint GENERATED ALWAYS AS IDENTITY,
            id_subscription   uuid NOT NULL,
            operation         text NOT NULL,
            outcome           text NOT NULL,
            reason            text,
            id_hub_binding    uuid,
            id_endpoint       uuid,
            id_user           uuid,
            correlation_id    text,
            client_ip_address text,
            detail_json       text,
            created_at        timestamptz NOT NULL DEFAULT now()
        );
        CREATE INDEX IF NOT EXISTS ix_licensing_audit_subscription ON licensing_audit (id_subscription, created_at);

        CREATE TABLE IF NOT EXISTS licensing_attach_rate_limits (
            client_ip     text NOT NULL,
            window_minute bigint NOT NULL,
            attempts      integer NOT NULL,
            PRIMARY KEY (client_ip, window_minute)
        );
        """;
}
