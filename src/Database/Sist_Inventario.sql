-- Esquema de la base Sist_Inventario_<cliente>.NET (SQL simple que aceptan SQL Server y SQLite)
CREATE TABLE Parametros (
    Area NVARCHAR(50) NOT NULL,
    Logo VARBINARY(8000),
    Municipalidad NVARCHAR(100)
);

CREATE TABLE Bienes (
    Cod_Bien NVARCHAR(11) NOT NULL,
    Num_Bien NVARCHAR(4) NOT NULL,
    Descripcion NVARCHAR(200),
    Marca NVARCHAR(100),
    Modelo NVARCHAR(100),
    Color NVARCHAR(50),
    Otro NVARCHAR(200),
    Serie NVARCHAR(100),
    Area NVARCHAR(50),
    Direccion NVARCHAR(100),
    Departamento NVARCHAR(100),
    Seccion NVARCHAR(100),
    Fecha_Incorporacion DATETIME,
    Vida_Util INT,
    Valor_Libro INT,
    Estado NVARCHAR(50),
    PRIMARY KEY (Cod_Bien, Num_Bien)
);

CREATE TABLE Enc_Toma_Inventario (
    Ano INT NOT NULL,
    Area NVARCHAR(50),
    Num_Toma_Inventario INT NOT NULL,
    Fecha_Inventario DATETIME,
    Org_Direccion NVARCHAR(100),
    Org_Departamento NVARCHAR(100),
    Org_Seccion NVARCHAR(100),
    Observacion NVARCHAR(500),
    Tipo_Toma_Inventario INT,
    Terminal NVARCHAR(100),
    Fecha DATETIME,
    Usuario NVARCHAR(100),
    Transaccion NVARCHAR(1)
);

CREATE TABLE Enc_Toma_Inventario_TRA (
    Ano INT NOT NULL,
    Area NVARCHAR(50),
    Num_Toma_Inventario INT NOT NULL,
    Fecha_Inventario DATETIME,
    Org_Direccion NVARCHAR(100),
    Org_Departamento NVARCHAR(100),
    Org_Seccion NVARCHAR(100),
    Observacion NVARCHAR(500),
    Tipo_Toma_Inventario INT,
    Terminal NVARCHAR(100),
    Fecha DATETIME,
    Usuario NVARCHAR(100),
    Transaccion NVARCHAR(1)
);

CREATE TABLE Det_Toma_Inventario (
    Ano INT NOT NULL,
    Area NVARCHAR(50),
    Num_Toma_Inventario INT NOT NULL,
    Cod_Bien NVARCHAR(11) NOT NULL,
    Num_Bien NVARCHAR(4) NOT NULL,
    Pertenencia BIT,
    Control_existencia BIT,
    Terminal NVARCHAR(100),
    Fecha DATETIME,
    Usuario NVARCHAR(100),
    Transaccion NVARCHAR(1)
);

CREATE TABLE Det_Toma_Inventario_TRA (
    Ano INT NOT NULL,
    Area NVARCHAR(50),
    Num_Toma_Inventario INT NOT NULL,
    Cod_Bien NVARCHAR(11) NOT NULL,
    Num_Bien NVARCHAR(4) NOT NULL,
    Pertenencia BIT,
    Control_existencia BIT,
    Terminal NVARCHAR(100),
    Fecha DATETIME,
    Usuario NVARCHAR(100),
    Transaccion NVARCHAR(1)
);
