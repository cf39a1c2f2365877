/*
 * Tests loading an installation's Parsys XML, the parameter, module and updater queries that read
 * it back, the system session opened for an updater, and queuing a generated message. Parsys
 * writes a temporary file with a fixed Parsys root around the given elements. GuardarXML loads
 * such a file as a new installation, and UpdateInstalacion reapplies one to an existing
 * installation. The ids of the installation and of its generic company are read back with SQL
 * ordered by IdInstalacion, so the tests rely on the newest installation being the one just saved.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Psig6Interop.Tests
{
    [Collection("BD")]
    public class ParsysYActualizadorTests
    {
        private BaseDeDatos mBase;

        public ParsysYActualizadorTests(BaseDeDatos pBase)
        {
            this.mBase = pBase;
        }

        /// <summary>
        /// Wraps the given elements in a Parsys root with fixed Clave, Descripcion, Version and
        /// EmpresaGenerica attributes, writes it to a new temporary file and returns that path.
        /// </summary>
        private static string Parsys(string pContenido)
        {
            string unArchivo = Path.GetTempFileName();
            File.WriteAllText(unArchivo, "<Parsys Clave=\"INST\" Descripcion=\"Instalación\" Version=\"1\" EmpresaGenerica=\"Genérica\">" + pContenido + "</Parsys>");
            return unArchivo;
        }

        [Fact]
        public void ElParsysGuardaLaInstalacionYSeActualiza()
        {
            ManejadorPermisos unManejador = this.mBase.NuevoManejador();
            // A path that does not exist must return 1.
            Assert.Equal(1, unManejador.GuardarXML("/no/existe.xml", "PSIG").CodigoError);
            Assert.Equal(0, unManejador.GuardarXML(Parsys("<Parametro Nombre=\"MONEDA\" Valor=\"UYU\"/><Modulo Clave=\"VENTAS\" Valor=\"S\"/><Actualizador Actus=\"ACT1\" Pasad=\"3\"/>"), "PSIG").CodigoError);
            // The installation just loaded is taken to be the one with the highest IdInstalacion.
            long idInstalacion = this.mBase.Escalar("SELECT max(\"IdInstalacion\") FROM \"Instalacion\"");
            long idEmpresa = this.mBase.Escalar("INSERT INTO \"Empresa\" (\"Descripcion\", \"IdInstalacion\") VALUES ('De la instalación', " + idInstalacion + ") RETURNING \"IdEmpresa\"");

            Assert.Equal("UYU", unManejador.GetParametroGlobalEmpresaUsuario(idEmpresa, "MONEDA").Valor);
            // A parameter missing from the Parsys returns 6, and so does a missing module.
            Assert.Equal(6, unManejador.GetParametroGlobalEmpresaUsuario(idEmpresa, "IDIOMA").CodigoError);
            Assert.Equal("S", unManejador.GetModulo("VENTAS", idEmpresa.ToString()).Valor);
            Assert.Equal(6, unManejador.GetModulo("COMPRAS", idEmpresa.ToString()).CodigoError);
            // Each Actualizador element becomes an (Actus, Pasad) pair with Pasad as a long, so
            // ACT1 with 3.
            Assert.Equal(new[] { Tuple.Create("ACT1", 3L) }, unManejador.GetActualizadoresParsys("K", idEmpresa.ToString()).TuplaValores);

            // Updating the installation overwrites MONEDA and the ACT1 count, adds COMPRAS, and
            // keeps VENTAS, which the new file does not mention.
            Assert.Equal(0, unManejador.UpdateInstalacion(Parsys("<Parametro Nombre=\"MONEDA\" Valor=\"USD\"/><Modulo Clave=\"COMPRAS\" Valor=\"N\"/><Actualizador Actus=\"ACT1\" Pasad=\"4\"/>"), "PSIG", idInstalacion).CodigoError);
            Assert.Equal("USD", unManejador.GetParametroGlobalEmpresaUsuario(idEmpresa, "MONEDA").Valor);
            Assert.Equal("N", unManejador.GetModulo("COMPRAS", idEmpresa.ToString()).Valor);
            Assert.Equal("S", unManejador.GetModulo("VENTAS", idEmpresa.ToString()).Valor);
            Assert.Equal(new[] { Tuple.Create("ACT1", 4L) }, unManejador.GetActualizadoresParsys("K", idEmpresa.ToString()).TuplaValores);

            // An empty Parsys creates a new installation; its generic company, read back from
            // IdEmpresaGenerica, has no updaters, so the query returns 6.
            unManejador.GuardarXML(Parsys(""), "PSIG");
            long otraEmpresa = this.mBase.Escalar("SELECT \"IdEmpresaGenerica\" FROM \"Instalacion\" ORDER BY \"IdInstalacion\" DESC LIMIT 1");
            Assert.Equal(6, unManejador.GetActualizadoresParsys("K", otraEmpresa.ToString()).CodigoError);
        }

        [Fact]
        public void ElActualizadorAbreSesionDeSystemYLeeSusTablas()
        {
            ManejadorPermisos unManejador = this.mBase.NuevoManejador();
            // An empty Parsys is enough to give the latest installation a generic company.
            unManejador.GuardarXML(Parsys(""), "PSIG");
            long idGenerica = this.mBase.Escalar("SELECT \"IdEmpresaGenerica\" FROM \"Instalacion\" ORDER BY \"IdInstalacion\" DESC LIMIT 1");
            // The new company is placed in the generic company's installation by copying its
            // IdInstalacion.
            long idEmpresa = this.mBase.Escalar("INSERT INTO \"Empresa\" (\"Descripcion\", \"IdInstalacion\") SELECT 'Actualizada', \"IdInstalacion\" FROM \"Empresa\" WHERE \"IdEmpresa\" = " + idGenerica + " RETURNING \"IdEmpresa\"");
            RetornoIdSesion unaSesion = unManejador.GetIdSesionParaActualizador("127.0.0.1", idEmpresa.ToString());
            Assert.Equal(0, unaSesion.CodigoError);
            // The session is requested for the new company, but the expected row has user 1 and
            // the installation's generic company instead.
            Assert.Equal(1, this.mBase.Escalar("SELECT count(*) FROM \"Sesion\" WHERE \"IdSesion\" = " + unaSesion.IdSesion + " AND \"IdUsuario\" = 1 AND \"Ip\" = '127.0.0.1' AND \"IdEmpresa\" = " + idGenerica));

            // These rows build the chain Actualizador, then ActualizadorXEmpresa for the new
            // company with EstadoLogico true, then EmpresaActualizador with version 2.1 and Bajar
            // true; the reads below must return these values.
            long idActualizador = this.mBase.Escalar("INSERT INTO \"Actualizador\" (\"Nombre\") VALUES ('Nocturno') RETURNING \"IdActualizador\"");
            long idPorEmpresa = this.mBase.Escalar("INSERT INTO \"ActualizadorXEmpresa\" (\"IdActualizador\", \"IdEmpresa\", \"EstadoLogico\") VALUES (" + idActualizador + ", " + idEmpresa + ", true) RETURNING \"IdActualizadorXEmpresa\"");
            long idEmpresaActualizador = this.mBase.Escalar("INSERT INTO \"EmpresaActualizador\" (\"IdActualizadorXEmpresa\", \"Version\", \"Bajar\") VALUES (" + idPorEmpresa + ", '2.1', true) RETURNING \"IdEmpresaActualizador\"");
            Assert.Equal(0, unManejador.CrearComponenteActualizador().CodigoError);
            // The updater component can be created once on a manager; a second call returns 16.
            Assert.Equal(16, unManejador.CrearComponenteActualizador().CodigoError);
            Assert.Contains(unManejador.ActualizadorGetAll().ListaActualizadores, a => a.IdActualizador == idActualizador && a.Nombre == "Nocturno");
            Assert.True(unManejador.GetEstadoLogico(idEmpresa, idActualizador).Valor);
            Assert.True(unManejador.ActualizadorGetBajar(idEmpresaActualizador).Valor);
            Assert.Equal(new[] { idEmpresaActualizador }, unManejador.ActualizadorGetEmpresas(idActualizador).ListaEmpActu.Select(e => e.IdEmpresaActualizador).ToArray());
        }

        [Fact]
        public void GenerarMensajeEncolaElXmlSinPrologo()
        {
            (long idEmpresa, long idRol, long idUsuario) = this.mBase.CrearEmpresaConUsuario("mensajes");
            ManejadorPermisos unManejador = this.mBase.NuevoManejador();
            // Logging in first makes the queued message carry this user's id.
            unManejador.Autenticar("mensajes", "clave", "TERM1", "Linux", null, "PSIG", null);

            // The XML prolog is stripped, so the stored Mensaje starts at <Mensaje>; the message
            // is queued as Pendiente for the company named in its IdEmpresa element.
            Assert.Equal(0, unManejador.GenerarMensaje("<?xml version=\"1.0\"?><Mensaje><IdEmpresa>" + idEmpresa + "</IdEmpresa><Texto>Hola</Texto></Mensaje>").CodigoError);
            Assert.Equal(1, this.mBase.Escalar("SELECT count(*) FROM \"MensajeGeneradoPsig\" WHERE \"IdEmpresa\" = " + idEmpresa + " AND \"IdUsuario\" = " + idUsuario + " AND \"Estado\" = 'Pendiente' AND \"Mensaje\" = '<Mensaje><IdEmpresa>" + idEmpresa + "</IdEmpresa><Texto>Hola</Texto></Mensaje>'"));
            // Text that is not XML returns 11; a well-formed message that names a company which
            // does not exist returns 12, with the id in the description.
            Assert.Equal(11, unManejador.GenerarMensaje("esto no es xml").CodigoError);
            Retorno unaEmpresaInexistente = unManejador.GenerarMensaje("<Mensaje><IdEmpresa>999999</IdEmpresa></Mensaje>");
            Assert.Equal(12, unaEmpresaInexistente.CodigoError);
            Assert.Contains("No existe la empresa 999999", unaEmpresaInexistente.Descripcion);
        }
    }
}
