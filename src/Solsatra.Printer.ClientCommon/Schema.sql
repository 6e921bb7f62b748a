CREATE TABLE IF NOT EXISTS Setting (Key TEXT PRIMARY KEY, Value TEXT);
CREATE TABLE IF NOT EXISTS Task (Key TEXT PRIMARY KEY, DataUrl TEXT, Format TEXT, PrintName TEXT);
CREATE TABLE IF NOT EXISTS Format (ID TEXT PRIMARY KEY, Content TEXT);
INSERT OR IGNORE INTO Setting (Key, Value) VALUES
    ('SERVER_ID', lower(hex(randomblob(16)))),
    ('SOCKET_OPEN', '1'),
    ('SERVER_HOST', 'localhost'),
    ('SERVER_PORT', '5180'),
    ('URL_TYPE', '0'),
    ('TCP_ADDRESS', 'localhost:5599'),
    ('WORK_DIRECTORY', '');
