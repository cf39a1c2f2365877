-- Datos del ejemplo: una empresa con un rol y el usuario "ejemplo" (contraseña "clave") que trabaja en ella.
INSERT INTO "Empresa" ("IdEmpresa", "Descripcion") VALUES (100, 'Empresa de ejemplo');
INSERT INTO "RolEmpresa" ("IdRolEmpresa", "IdEmpresa", "NombreRol") VALUES (100, 100, 'Administrador');
INSERT INTO "Usuario" ("IdUsuario", "UsuarioPsig", "Password", "Cultura") VALUES (100, 'ejemplo', 'AAECAwQFBgcICQoLDA0ODw==$M0g6ivWxyYh3ZyaBjFkvw25UBz0Qi4TjnPJbzx6Iyt4=', 'es-UY');
INSERT INTO "EmpresaUsuario" ("IdEmpresa", "IdUsuario", "IdRolEmpresa", "Principal") VALUES (100, 100, 100, true);
