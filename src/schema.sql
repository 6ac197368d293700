-- Schema of the bot's database (T-SQL; the StandIn SQLite server runs it as it is).
-- Text dates are nvarchar: the bot writes DateTime.Now.ToString() and reads them back with Convert.ToDateTime.
CREATE TABLE DiscordMembers (
    discordID bigint NOT NULL,
    discordUserDiscr nvarchar(100) NULL,
    spectrumHandle nvarchar(100) NULL,
    datejoined nvarchar(50) NULL,
    datepromoted nvarchar(50) NULL,
    datestepincrease nvarchar(50) NULL,
    rank nvarchar(50) NULL,
    step int NOT NULL DEFAULT 0,
    nummissions int NULL,
    numlead int NULL,
    ledger int NULL,
    lastTalked datetime NULL DEFAULT (getdate()),
    active bit NOT NULL DEFAULT 1,
    checkedOn nvarchar(50) NULL,
    assignedToId bigint NULL,
    assignedToName nvarchar(100) NULL
);

CREATE TABLE chatFreqLog (
    discordID bigint NOT NULL,
    time datetime NOT NULL
);

CREATE TABLE Parties (
    name nvarchar(100) NOT NULL,
    leader nvarchar(100) NULL,
    numberNeeded int NULL,
    members nvarchar(4000) NULL
);

CREATE TABLE Awards (
    discordID bigint NOT NULL,
    award nvarchar(100) NOT NULL,
    date nvarchar(50) NULL,
    description nvarchar(4000) NULL
);
