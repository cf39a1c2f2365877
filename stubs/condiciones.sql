-- Tablas de condiciones de la base de una empresa del ERP PSIG (reemplazo en stubs/).
CREATE TABLE condicion6 (
    codigo text PRIMARY KEY,
    descripcion text NOT NULL,
    expresion text NOT NULL
);

CREATE TABLE condicion (
    idempresa bigint NOT NULL,
    codigo text NOT NULL,
    descripcion text NOT NULL,
    expresion text NOT NULL,
    PRIMARY KEY (idempresa, codigo)
);
