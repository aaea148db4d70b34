/*
 * Plain data holder linking a source-change record Id to a version description, plus module,
 * transaction code and an inactive flag carried alongside.
 */
namespace Beltaro.NewServicePack.Classes
{
    public class clsLxControleAlteracaoFonteLxBeltaroVersao
    {
        public int IdLxControleAlteracaoFonte { get; set; }

        public string DescricaoBeltaroVersao { get; set; }

        #region Propriedades Ajudares

        public string DescricaoModulo { get; set; }

        public string CodigoTransacao { get; set; }

        public bool Inativo { get; set; }

        #endregion Propriedades Ajudares
    }
}
