/*
 * Attachment row as the commands use it. ASSINATURAS is text parsed as a count, and NOVA_PAG is
 * compared with "S".
 */
using System;

namespace ZenmeZa.ViewModel
{
    public class AnexosViewModel
    {
        public int ANX_ID { get; set; }
        public string ANX_DESCRICAO { get; set; }
        public string ANX_ARQUIVO { get; set; }
        public string ANX_CHAVE { get; set; }
        public DateTime ANX_DATA { get; set; }
        public string ASSINATURAS { get; set; }
        public string NOVA_PAG { get; set; }
        public DateTime? ANX05_DT_ASSINATURA { get; set; }
    }
}
