-- Stand-in for SQL Server's built-in CHARINDEX(find, text), which the library's SQL calls.
CREATE FUNCTION MD.CHARINDEX(f TEXT, t TEXT) RETURNS INT DETERMINISTIC RETURN LOCATE(f, t);
