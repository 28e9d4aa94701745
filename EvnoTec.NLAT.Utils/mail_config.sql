-- Settings database read by DbExtHelper.getMailConfig.
CREATE TABLE IF NOT EXISTS tb_mail_config (
    configName TEXT NOT NULL,
    host TEXT NOT NULL DEFAULT '',
    port TEXT NOT NULL DEFAULT '',
    secure TEXT NOT NULL DEFAULT '',
    authUser TEXT NOT NULL DEFAULT '',
    authPass TEXT NOT NULL DEFAULT ''
);
CREATE TABLE IF NOT EXISTS tb_mail_data (
    recipient TEXT NOT NULL DEFAULT ''
);
