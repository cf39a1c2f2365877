-- Base de datos del sistema Seven (PostgreSQL 15).

CREATE TABLE "Instalacion" (
    "IdInstalacion" bigserial PRIMARY KEY,
    "Clave" text,
    "Descripcion" text,
    "Version" text,
    "IdEmpresaGenerica" bigint
);

CREATE TABLE "Empresa" (
    "IdEmpresa" bigserial PRIMARY KEY,
    "Descripcion" text NOT NULL,
    "IdInstalacion" bigint REFERENCES "Instalacion"
);

CREATE TABLE "AtributoEmpresa" (
    "IdAtributoEmpresa" bigserial PRIMARY KEY,
    "IdEmpresa" bigint NOT NULL REFERENCES "Empresa" ON DELETE CASCADE,
    "Nombre" text NOT NULL,
    "Valor" text,
    UNIQUE ("IdEmpresa", "Nombre")
);

CREATE TABLE "Usuario" (
    "IdUsuario" bigserial PRIMARY KEY,
    "UsuarioPsig" text NOT NULL UNIQUE,
    "Password" text,
    "Cultura" text,
    "UltimaMatriz" text
);

CREATE TABLE "RolEmpresa" (
    "IdRolEmpresa" bigserial PRIMARY KEY,
    "IdEmpresa" bigint NOT NULL REFERENCES "Empresa",
    "NombreRol" text NOT NULL
);

CREATE TABLE "EmpresaUsuario" (
    "IdEmpresaUsuario" bigserial PRIMARY KEY,
    "IdEmpresa" bigint NOT NULL REFERENCES "Empresa",
    "IdUsuario" bigint NOT NULL REFERENCES "Usuario",
    "IdRolEmpresa" bigint NOT NULL REFERENCES "RolEmpresa",
    "Principal" boolean NOT NULL DEFAULT false,
    "Autoexec" text,
    UNIQUE ("IdEmpresa", "IdUsuario")
);

CREATE TABLE "Sesion" (
    "IdSesion" bigserial PRIMARY KEY,
    "IdUsuario" bigint NOT NULL REFERENCES "Usuario",
    "IdEmpresa" bigint REFERENCES "Empresa",
    "Terminal" text,
    "TerminalPsig" text,
    "SistemaOperativo" text,
    "Programa" text,
    "IdProceso" text,
    "Ip" text,
    "FechaInicio" timestamp NOT NULL,
    "FechaUltimaAccion" timestamp,
    "FechaFin" timestamp
);

CREATE TABLE "Entidad" (
    "IdEntidad" bigserial PRIMARY KEY,
    "Nombre" text NOT NULL UNIQUE,
    "Programa" text
);

CREATE TABLE "AccionEntidad" (
    "IdAccionEntidad" bigserial PRIMARY KEY,
    "IdEntidad" bigint NOT NULL REFERENCES "Entidad",
    "Accion" text NOT NULL
);

CREATE TABLE "AccionEntidadRolEmpresa" (
    "IdAccionEntidadRolEmpresa" bigserial PRIMARY KEY,
    "IdAccionEntidad" bigint NOT NULL REFERENCES "AccionEntidad",
    "IdRolEmpresa" bigint NOT NULL REFERENCES "RolEmpresa",
    "CriterioAuthPositivo" boolean,
    UNIQUE ("IdAccionEntidad", "IdRolEmpresa")
);

CREATE TABLE "AccionEntidadRolEmpresaDato" (
    "IdAccionEntidadRolEmpresaDato" bigserial PRIMARY KEY,
    "IdAccionEntidadRolEmpresa" bigint NOT NULL REFERENCES "AccionEntidadRolEmpresa" ON DELETE CASCADE,
    "Valor" text NOT NULL,
    "CriterioAuthPositivo" boolean,
    UNIQUE ("IdAccionEntidadRolEmpresa", "Valor")
);

CREATE TABLE "Menu" (
    "IdMenu" bigserial PRIMARY KEY,
    "IdEmpresa" bigint NOT NULL REFERENCES "Empresa",
    "Codigo" text NOT NULL,
    "Descripcion" text,
    "VersionFila" integer NOT NULL,
    UNIQUE ("IdEmpresa", "Codigo")
);

CREATE TABLE "Padnom" (
    "IdPadnom" bigserial PRIMARY KEY,
    "IdEmpresa" bigint NOT NULL REFERENCES "Empresa",
    "Codigo" text NOT NULL,
    "VersionFila" integer NOT NULL,
    UNIQUE ("IdEmpresa", "Codigo")
);

CREATE TABLE "AccionSistema" (
    "IdAccionSistema" bigserial PRIMARY KEY,
    "AccionPsig" text NOT NULL UNIQUE,
    "EntidadBase" text,
    "Descripcion" text,
    "FuncionesEjecutar" text
);

CREATE TABLE "Defscom" (
    "IdDefscom" bigserial PRIMARY KEY,
    "IdAccionSistema" bigint NOT NULL REFERENCES "AccionSistema" ON DELETE CASCADE,
    "Codigo" text NOT NULL,
    "Descripcion" text,
    "EntidadBase" text,
    UNIQUE ("IdAccionSistema", "Codigo")
);

CREATE TABLE "ParametroGlobal" (
    "IdParametroGlobal" bigserial PRIMARY KEY,
    "IdInstalacion" bigint NOT NULL REFERENCES "Instalacion",
    "Nombre" text NOT NULL,
    UNIQUE ("IdInstalacion", "Nombre")
);

CREATE TABLE "ParametroGlobalEmpresaUsuario" (
    "IdParametroGlobalEmpresaUsuario" bigserial PRIMARY KEY,
    "IdParametroGlobal" bigint NOT NULL REFERENCES "ParametroGlobal",
    "IdEmpresa" bigint NOT NULL REFERENCES "Empresa",
    "Valor" text
);

CREATE TABLE "Modulo" (
    "IdModulo" bigserial PRIMARY KEY,
    "IdInstalacion" bigint NOT NULL REFERENCES "Instalacion",
    "Clave" text NOT NULL,
    "Valor" text,
    UNIQUE ("IdInstalacion", "Clave")
);

CREATE TABLE "ActualizadorParsys" (
    "IdActualizadorParsys" bigserial PRIMARY KEY,
    "IdInstalacion" bigint NOT NULL REFERENCES "Instalacion",
    "Actus" text NOT NULL,
    "Pasad" bigint NOT NULL,
    UNIQUE ("IdInstalacion", "Actus")
);

CREATE TABLE "Actualizador" (
    "IdActualizador" bigserial PRIMARY KEY,
    "Nombre" text NOT NULL
);

CREATE TABLE "ActualizadorXEmpresa" (
    "IdActualizadorXEmpresa" bigserial PRIMARY KEY,
    "IdActualizador" bigint NOT NULL REFERENCES "Actualizador",
    "IdEmpresa" bigint NOT NULL REFERENCES "Empresa",
    "EstadoLogico" boolean NOT NULL
);

CREATE TABLE "EmpresaActualizador" (
    "IdEmpresaActualizador" bigserial PRIMARY KEY,
    "IdActualizadorXEmpresa" bigint NOT NULL REFERENCES "ActualizadorXEmpresa",
    "Version" text,
    "Bajar" boolean NOT NULL
);

CREATE TABLE "MensajeGeneradoPsig" (
    "IdMensajeGeneradoPsig" bigserial PRIMARY KEY,
    "IdEmpresa" bigint REFERENCES "Empresa",
    "IdUsuario" bigint NOT NULL,
    "Fecha" timestamp NOT NULL,
    "Estado" text NOT NULL,
    "Mensaje" text NOT NULL
);

CREATE TABLE "LogEntidad" (
    "IdLogEntidad" bigserial PRIMARY KEY,
    "Fecha" timestamp NOT NULL,
    "Operacion" text NOT NULL,
    "Entidad" text,
    "Claves" text,
    "Valores" text,
    "Programa" text,
    "IdUsuario" bigint NOT NULL,
    "IdEmpresa" bigint,
    "Terminal" text,
    "IdProceso" text,
    "Proceso" text
);

CREATE TABLE "LogError" (
    "IdLogError" bigserial PRIMARY KEY,
    "Fecha" timestamp NOT NULL,
    "EntidadBase" text,
    "Proceso" text,
    "Mensaje" text,
    "MensajeInterno" text,
    "IdEmpresa" bigint,
    "IdSesion" bigint NOT NULL,
    "IdUsuario" bigint NOT NULL,
    "Terminal" text,
    "Codigo" text,
    "DescripcionCodigo" text,
    "Clase" text
);

-- El usuario System (IdUsuario 1) puede todo.
INSERT INTO "Usuario" ("IdUsuario", "UsuarioPsig", "Cultura") VALUES (1, 'System', 'es-UY');
ALTER SEQUENCE "Usuario_IdUsuario_seq" RESTART WITH 2;
