/*
 * Access-key row. ValidarChave accepts it only with a USU_CODIGO, USU01_VALIDO "S" and
 * USU01_STATUS false.
 */
using System;

namespace ZenmeZa.ViewModel
{
    public class ChaveAcessoUsuarioViewModel
    {
        public string EMP_CNPJ { get; set; }
        public string USU_CODIGO { get; set; }
        public int USU01_CHAVE { get; set; }
        public DateTime USU01_DATA { get; set; }
        public bool USU01_STATUS { get; set; }
        public string USU01_VALIDO { get; set; }
    }
}
