// Stand-in for the maker's MilleBridge library: a figure record with the collaborator's printers (table figure).
namespace MilleBridge.Queue
{
    /// <summary>Le stampanti (rossa, bianca, promemoria) di un collaboratore per un medico.</summary>
    public class figure
    {
        public string PrnRed { get; set; }
        public string PrnWhite { get; set; }
        public string PrnProm { get; set; }
    }
}
