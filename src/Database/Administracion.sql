-- Esquema de la base Administracion_<cliente>.NET (SQL simple que aceptan SQL Server y SQLite)
CREATE TABLE Usuarios (
    ID_Usuario NVARCHAR(50) NOT NULL PRIMARY KEY,
    Password NVARCHAR(200) NOT NULL,
    Nombre NVARCHAR(100)
);

CREATE TABLE Usuario_Areas (
    ID_Usuario NVARCHAR(50) NOT NULL,
    Codigo_Area NVARCHAR(50) NOT NULL,
    PRIMARY KEY (ID_Usuario, Codigo_Area)
);
