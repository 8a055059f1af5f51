/*
 * Company row, which ListarEmpresas prints as CNPJ, short name and name.
 */
namespace ZenmeZa.ViewModel
{
    public class EmpresasViewModel
    {
        public string EMP_CNPJ { get; set; }
        public string EMP_NOME { get; set; }
        public string EMP_NOME_ABREV { get; set; }
    }
}
