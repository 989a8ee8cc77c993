-- The table that SaveData writes the exported rows to: one text column for each field of
-- LocalSettings.DefaultFields, then the time of the export and the machine id.
CREATE TABLE IF NOT EXISTS data (
    "Id" text,
    "Category" text,
    "Location" text,
    "BusinessName" text,
    "Address" text,
    "City" text,
    "State" text,
    "Zip" text,
    "Country" text,
    "Phone" text,
    "Website" text,
    "Mail" text,
    "Group" text,
    "MapLink" text,
    "Latitude" text,
    "Longitude" text,
    "Date" text,
    "MacAddress" text
);
