/*
 * Names five parking notification kinds with fixed integer values 0 to 4.
 */
using System.Windows.Forms;

namespace Elvetia.PDS.Framework.forms
{
  public enum ParkingNotificationType
  {
    PrescrizioneParcheggio = 0,
    AttivazioneParcheggio = 1,
    ChiusuraConParcheggio = 2,
    AperturaConParcheggio = 3,
    DisattivazioneParcheggio = 4
  }
}
