/*
 * Checks the manager's company queries against rows each test inserts itself: a user's companies,
 * the autoexec, connection attributes, installations, sequential reading of users, and the two
 * Excel-oriented company listings. Expected values are compared as ordered sequences, so the order
 * in which the manager returns rows is part of what is tested. The installation listing uses a
 * plain manager, while the other tests get theirs from ManejadorConComponente.
 */
using System;
using System.Linq;
using Xunit;

namespace Psig6Interop.Tests
{
    [Collection("BD")]
    public class EmpresasTests
    {
        private BaseDeDatos mBase;

        public EmpresasTests(BaseDeDatos pBase)
        {
            this.mBase = pBase;
        }

        /// <summary>
        /// Creates the user component for terminal TERM1 before returning the manager; every test
        /// here except the installation listing gets its manager this way.
        /// </summary>
        private ManejadorPermisos ManejadorConComponente()
        {
            ManejadorPermisos unManejador = this.mBase.NuevoManejador();
            unManejador.CrearComponenteUsuario("TERM1");
            return unManejador;
        }

        [Fact]
        public void EmpresasDelUsuarioYAutoexec()
        {
            (long idEmpresa, long idRol, long idUsuario) = this.mBase.CrearEmpresaConUsuario("empresas");
            // This user is inserted straight into Usuario with no company or role, to cover the
            // empty case.
            long sinEmpresas = this.mBase.Escalar("INSERT INTO \"Usuario\" (\"UsuarioPsig\") VALUES ('sinnada') RETURNING \"IdUsuario\"");
            ManejadorPermisos unManejador = this.ManejadorConComponente();
            Assert.Equal(new[] { Tuple.Create(idEmpresa, "empresas") }, unManejador.EmpresasDelUsuario(idUsuario).TuplaValores);
            Assert.Empty(unManejador.EmpresasDelUsuario(sinEmpresas).TuplaValores);
            // The fixture company's autoexec is expected to be AUTO followed by the company name,
            // here AUTOempresas.
            Assert.Equal("AUTOempresas", unManejador.GetAutoexec(idEmpresa, idUsuario).Valor);
        }

        [Fact]
        public void DatosConexionYValorDeUnAtributo()
        {
            (long idEmpresa, long idRol, long idUsuario) = this.mBase.CrearEmpresaConUsuario("atributos");
            this.mBase.Ejecutar("INSERT INTO \"AtributoEmpresa\" (\"IdEmpresa\", \"Nombre\", \"Valor\") VALUES (" + idEmpresa + ", 'Servidor', 'srv'), (" + idEmpresa + ", 'BaseDeDatos', 'bd')");
            ManejadorPermisos unManejador = this.ManejadorConComponente();
            // Attributes come back sorted by name, BaseDeDatos before Servidor, not in the order
            // they were inserted.
            Assert.Equal(new[] { Tuple.Create("BaseDeDatos", "bd"), Tuple.Create("Servidor", "srv") }, unManejador.DatosConexionEmpresa(idEmpresa).TuplaValores);
            Assert.Equal("srv", unManejador.GetValorAtributo(idEmpresa, "Servidor").Valor);
            // An attribute name the company has no row for must return code 1.
            Assert.Equal(1, unManejador.GetValorAtributo(idEmpresa, "Puerto").CodigoError);
        }

        [Fact]
        public void GetInstalacionesListaCadaInstalacion()
        {
            // The check uses Contains rather than Equal because the shared database can hold other
            // installations.
            long idInstalacion = this.mBase.Escalar("INSERT INTO \"Instalacion\" (\"Descripcion\") VALUES ('Instalación listada') RETURNING \"IdInstalacion\"");
            RetornoTuplaLongStr respuesta = this.mBase.NuevoManejador().GetInstalaciones();
            Assert.Equal(0, respuesta.CodigoError);
            Assert.Contains(Tuple.Create(idInstalacion, "Instalación listada"), respuesta.TuplaValores);
        }

        [Fact]
        public void LecturaSecuencialPnetUtilDaUnUsuarioOLosQueSiguen()
        {
            (long idEmpresa, long idRol, long idPrimero) = this.mBase.CrearEmpresaConUsuario("zpnet1");
            (long otraEmpresa, long otroRol, long idSegundo) = this.mBase.CrearEmpresaConUsuario("zpnet2");
            ManejadorPermisos unManejador = this.ManejadorConComponente();
            // With true, only the exact user zpnet1 comes back; with false the read runs onward
            // from zpnet0 in name order, and the z prefix keeps these names after the other test
            // users, so exactly these two are returned.
            Assert.Equal(new[] { Tuple.Create(idPrimero, "zpnet1") }, unManejador.LecturaSecuencialPnetUtil("zpnet1", true).TuplaValores);
            Assert.Equal(new[] { Tuple.Create(idPrimero, "zpnet1"), Tuple.Create(idSegundo, "zpnet2") }, unManejador.LecturaSecuencialPnetUtil("zpnet0", false).TuplaValores);
        }

        [Fact]
        public void EmpresasExcelDelUsuarioYDeTodas()
        {
            (long idEmpresa, long idRol, long idUsuario) = this.mBase.CrearEmpresaConUsuario("excel");
            this.mBase.Ejecutar("INSERT INTO \"AtributoEmpresa\" (\"IdEmpresa\", \"Nombre\", \"Valor\") VALUES (" + idEmpresa + ", 'Servidor', 'srv'), (" + idEmpresa + ", 'Puerto', '5432')");
            ManejadorPermisos unManejador = this.ManejadorConComponente();

            RetornoEmpresasExcel delUsuario = unManejador.GetEmpresasDeUsuarioExcel("excel");
            Assert.Equal(idUsuario, delUsuario.IdUsuario);
            EmpresaExcel unaEmpresa = Assert.Single(delUsuario.ListaEmpresas);
            // AtributosConexion joins the attributes as Name=Value; pairs sorted by name, so
            // Puerto comes before Servidor even though Servidor was inserted first.
            Assert.Equal((idEmpresa, "excel", "Puerto=5432;Servidor=srv"), (unaEmpresa.IdEmpresa, unaEmpresa.Descripcion, unaEmpresa.AtributosConexion));

            RetornoEmpresasExcel todas = unManejador.GetEmpresasAtributosConexion();
            // The all-companies listing must hold one entry per Empresa row.
            Assert.Equal(this.mBase.Escalar("SELECT count(*) FROM \"Empresa\""), todas.ListaEmpresas.Count);
            Assert.Equal("Puerto=5432;Servidor=srv", todas.ListaEmpresas.Single(e => e.IdEmpresa == idEmpresa).AtributosConexion);

            // Descripcion is changed directly in SQL, and both listings must then show the new
            // text, so neither may return data left over from the earlier calls.
            this.mBase.Ejecutar("UPDATE \"Empresa\" SET \"Descripcion\" = 'excel nueva' WHERE \"IdEmpresa\" = " + idEmpresa);
            Assert.Equal("excel nueva", unManejador.GetEmpresasDeUsuarioExcel("excel").ListaEmpresas.Single().Descripcion);
            Assert.Equal("excel nueva", unManejador.GetEmpresasAtributosConexion().ListaEmpresas.Single(e => e.IdEmpresa == idEmpresa).Descripcion);
        }
    }
}
