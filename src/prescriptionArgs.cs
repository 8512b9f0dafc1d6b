/*
 * Immutable event arguments carrying a patient id and a prescription id, set only by the
 * constructor; null values pass through unchanged.
 */
using System;

namespace Elvetia.PDS.Framework
{
	public class prescriptionArgs : EventArgs
	{
		private string _patientId;
		private string _prescriptionId;

		public prescriptionArgs(string patientId, string prescriptionId)
		{
			_patientId = patientId;
			_prescriptionId = prescriptionId;
		}

		public string PatientId
		{
			get { return _patientId; }
		}

		public string PrescriptionId
		{
			get { return _prescriptionId; }
		}
	}
}
