/*
 * User row. ListarEmpresas prints USU_NOME before the companies.
 */
namespace ZenmeZa.ViewModel
{
    public class UsuariosViewModel
    {
        public string USU_CODIGO { get; set; }
        public string USU_NOME { get; set; }
    }
}
