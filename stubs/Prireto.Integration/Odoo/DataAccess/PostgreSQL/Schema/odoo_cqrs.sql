-- Stand-in for the maker's library Prireto.Integration.Odoo (not served by any registry): the schema of the Odoo CQRS read store.
-- Idempotent; OdooCqrsDataContextFactory runs it once in one transaction under an advisory lock.
CREATE SCHEMA IF NOT EXISTS odoo_cqrs;

CREATE TABLE IF NOT EXISTS odoo_cqrs.vehicles (
    id text PRIMARY KEY,
    operator_key text NOT NULL,
    name text NOT NULL,
    vehicle jsonb NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_vehicles_operator_key_name ON odoo_cqrs.vehicles (operator_key, name);
