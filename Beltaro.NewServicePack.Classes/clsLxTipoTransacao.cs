/*
 * Plain data holder with an Id and three text properties describing a transaction type.
 */
namespace Beltaro.NewServicePack.Classes
{
    public class clsLxTipoTransacao
    {
        public int Id { get; set; }

        public string DescricaoTipoTransacao { get; set; }

        public string Extensao { get; set; }

        public string TipoAcao { get; set; }
    }
}
