-- Stand-in for the maker's library Prireto.Integration.MQTT (not served by any registry): the schema of the stored MQTT messages.
-- Idempotent; MqttDataSchema.ApplyAsync runs it in one transaction under an advisory lock.
CREATE SCHEMA IF NOT EXISTS mqtt;

CREATE TABLE IF NOT EXISTS mqtt.mqtt_messages (
    id bigserial PRIMARY KEY,
    topic text NOT NULL DEFAULT '',
    parent_id text NOT NULL DEFAULT '',
    operator_id text NOT NULL DEFAULT '',
    vehicle_id text NOT NULL DEFAULT '',
    unit_token_id text NOT NULL DEFAULT '',
    direction_id text NOT NULL DEFAULT '',
    xtr_topic_part1 text NOT NULL DEFAULT '',
    xtr_topic_part2 text NOT NULL DEFAULT '',
    message_type text NOT NULL DEFAULT '',
    payload_json text NOT NULL DEFAULT '',
    time_stamp timestamptz NOT NULL DEFAULT now(),
    time_stamp_tz timestamptz NOT NULL DEFAULT now(),
    create_date timestamptz NOT NULL DEFAULT now()
);
CREATE INDEX IF NOT EXISTS ix_mqtt_messages_vehicle_id ON mqtt.mqtt_messages (vehicle_id);
CREATE INDEX IF NOT EXISTS ix_mqtt_messages_create_date ON mqtt.mqtt_messages (create_date);

CREATE TABLE IF NOT EXISTS mqtt.latest_heartbeats (
    topic text PRIMARY KEY,
    parent_id text NOT NULL DEFAULT '',
    operator_id text NOT NULL DEFAULT '',
    vehicle_id text NOT NULL DEFAULT '',
    unit_token_id text NOT NULL DEFAULT '',
    direction_id text NOT NULL DEFAULT '',
    xtr_topic_part1 text NOT NULL DEFAULT '',
    xtr_topic_part2 text NOT NULL DEFAULT '',
    message_type text NOT NULL DEFAULT '',
    payload_json text NOT NULL DEFAULT '',
    time_stamp timestamptz NOT NULL DEFAULT now(),
    time_stamp_tz timestamptz NOT NULL DEFAULT now(),
    create_date timestamptz NOT NULL DEFAULT now(),
    last_update timestamptz NOT NULL DEFAULT now(),
    uptime bigint NOT NULL DEFAULT 0,
    warning_count integer NOT NULL DEFAULT 0
);
CREATE INDEX IF NOT EXISTS ix_latest_heartbeats_operator_vehicle ON mqtt.latest_heartbeats (lower(operator_id), vehicle_id);

CREATE TABLE IF NOT EXISTS mqtt.latest_alerts (
    topic text PRIMARY KEY,
    parent_id text NOT NULL DEFAULT '',
    operator_id text NOT NULL DEFAULT '',
    vehicle_id text NOT NULL DEFAULT '',
    unit_token_id text NOT NULL DEFAULT '',
    direction_id text NOT NULL DEFAULT '',
    xtr_topic_part1 text NOT NULL DEFAULT '',
    xtr_topic_part2 text NOT NULL DEFAULT '',
    message_type text NOT NULL DEFAULT '',
    payload_json text NOT NULL DEFAULT '',
    time_stamp timestamptz NOT NULL DEFAULT now(),
    time_stamp_tz timestamptz NOT NULL DEFAULT now(),
    create_date timestamptz NOT NULL DEFAULT now(),
    last_update timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE IF NOT EXISTS mqtt.online_periods (
    id bigserial PRIMARY KEY,
    topic text NOT NULL,
    operator_id text NOT NULL DEFAULT '',
    vehicle_id text NOT NULL DEFAULT '',
    unit_token_id text NOT NULL DEFAULT '',
    start_time timestamptz NOT NULL,
    end_time timestamptz NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_online_periods_topic_end ON mqtt.online_periods (topic, end_time DESC);

CREATE TABLE IF NOT EXISTS mqtt.system_connections (
    topic text PRIMARY KEY,
    payload text NOT NULL DEFAULT '',
    last_update timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE IF NOT EXISTS mqtt.device_service_statuses (
    vehicle_id text NOT NULL,
    unit_token_id text NOT NULL,
    service_name text NOT NULL,
    topic text NOT NULL DEFAULT '',
    operator_id text NOT NULL DEFAULT '',
    service_status text NOT NULL DEFAULT '',
    service_version text NOT NULL DEFAULT '',
    service_json text NOT NULL DEFAULT '',
    device_time timestamptz NOT NULL DEFAULT now(),
    create_date timestamptz NOT NULL DEFAULT now(),
    PRIMARY KEY (vehicle_id, unit_token_id, service_name)
);

CREATE TABLE IF NOT EXISTS mqtt.device_versions (
    vehicle_id text NOT NULL,
    unit_token_id text NOT NULL,
    component_name text NOT NULL,
    topic text NOT NULL DEFAULT '',
    parent_id text NOT NULL DEFAULT '',
    operator_id text NOT NULL DEFAULT '',
    direction_id text NOT NULL DEFAULT '',
    component_version text NOT NULL DEFAULT '',
    component_json text NOT NULL DEFAULT '',
    device_time timestamptz NOT NULL DEFAULT now(),
    time_stamp_tz timestamptz NOT NULL DEFAULT now(),
    create_date timestamptz NOT NULL DEFAULT now(),
    PRIMARY KEY (vehicle_id, unit_token_id, component_name)
);
