/*
 * Plain data holder for a source-change record: its Id, module description, transaction code and
 * transaction description.
 */
namespace Beltaro.NewServicePack.Classes
{
    public class clsLxControleAlteracaoFonte
    {
        public int Id { get; set; }

        public string DescricaoModulo { get; set; }

        public string CodigoTransacao { get; set; }

        public string DescricaoTransacao { get; set; }
    }
}
