using SevenDatos;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;

namespace SevenAuthComponente
{
    public class ComponenteMenu : ComponenteBase
    {
        public ComponenteMenu(string pConnectionString, string pFullClassNameLockMotor, bool pNoWeb) : base(pConnectionString, pFullClassNameLockMotor, null)
        {
        }

        public Menu MenuGet(string pCodigo, long pIdEmpresa)
        {
            return this.mContexto.Menu.Include(m => m.Empresa).FirstOrDefault(m => m.Codigo == pCodigo && m.IdEmpresa == pIdEmpresa);
        }
    }

    public class ComponentePadnom : ComponenteBase
    {
        public ComponentePadnom(string pConnectionString, string pFullClassNameLockMotor, bool pNoWeb) : base(pConnectionString, pFullClassNameLockMotor, null)
        {
        }

        public Padnom PadnomGet(string pCodigo, long pIdEmpresa)
        {
            return this.mContexto.Padnom.Include(p => p.Empresa).FirstOrDefault(p => p.Codigo == pCodigo && p.IdEmpresa == pIdEmpresa);
        }
    }

    public class ComponenteDefsCom : ComponenteBase
    {
        public ComponenteDefsCom(string pConnectionString, string pFullClassNameLockMotor, bool pNoWeb) : base(pConnectionString, pFullClassNameLockMotor, null)
        {
        }

        public Defscom DefsComGet(long pIdAccionSistema, string pCodigo)
        {
            return this.mContexto.Defscom.FirstOrDefault(d => d.IdAccionSistema == pIdAccionSistema && d.Codigo == pCodigo);
        }

        public IEnumerable<Defscom> DefsComGet(string pCodigo)
        {
            return this.mContexto.Defscom.Where(d => d.Codigo == pCodigo);
        }
    }

    public class ComponenteAccionSistema : ComponenteBase
    {
        public ComponenteAccionSistema(string pConnectionString, string pFullClassNameLockMotor, bool pNoWeb) : base(pConnectionString, pFullClassNameLockMotor, null)
        {
        }

        public IEnumerable<AccionSistema> AccionSistemaGetAccionPsig(string pAccionPsig)
        {
            return this.mContexto.AccionSistema.Where(a => a.AccionPsig == pAccionPsig);
        }
    }
}
