/*
 * Runs a byte-echo exchange over the serial port: each command byte is written and one byte is
 * read back into an answer of the same length. Then a check byte is sent, and the device's reply
 * byte is compared with the 8-bit sum of the echoed bytes.
 */
using System;
using System.IO.Ports;
using Komunikace;

namespace Rozhrani
{
	public class KPort:Port
	{
		/// <summary>
		/// Sums bytes 2 to 5 and keeps the low 7 bits, so data must hold at least six bytes; e.g.
		/// 0x40+0x40+0x01+0x02 = 0x83 gives 0x03.
		/// </summary>
		public byte outCRC(byte[] data)
		{
			int cr = 0;
			int i=0;
			for (i = 2; i <= 5; i++)
				cr += data[i];
			return Convert.ToByte(cr & 0x7F);
		}
		/// <summary>
		/// Same sum as outCRC, but the low 8 bits are kept.
		/// </summary>
		public byte ComputeInChecksum(byte[] data)
		{
			int cr = 0;
			int i=0;
			for (i = 2; i <= 5; i++)
				cr += data[i];
			return Convert.ToByte(cr & 0xFF);
		}
		public byte[] SendB(byte[] command)
		{
			byte[] ans=new byte[command.Length];
			try {
				byte cr=outCRC(command);
				for (int o=0; o<command.Length;o++ )
				{
					_port.Write(command,o,1);
					ans[o]=(byte)_port.ReadByte();
				}
				byte[] crBajt=new byte[1];
				crBajt[0]=cr;
				_port.Write(crBajt,0,1);
				cr=(byte)_port.ReadByte();
				if(cr!=ComputeInChecksum(ans))
				{
					throw new CRCErrorException();
				}
				return ans;
			}
			catch{
				// Every exception, including the CRCErrorException thrown above, ends here, so the
				// caller gets the echo bytes read so far.
				return ans;
			}
		}

		public byte[] ReadB(byte[] command)
		{
			try {
				byte[] ans=new byte[command.Length];
				// Here the check byte sent is the 8-bit sum rather than the 7-bit one.
				byte cr=ComputeInChecksum(command);
				for (int o=0; o<command.Length;o++ )
				{
					_port.Write(command,o,1);
					ans[o]=(byte)_port.ReadByte();
				}
				byte[] crBajt=new byte[1];
				crBajt[0]=cr;
				_port.Write(crBajt,0,1);
				cr=(byte)_port.ReadByte();
				if(cr!=ComputeInChecksum(ans))
				{
					throw new CRCErrorException();
				}
				return ans;
			}
			catch{
				// Any failure, including a read timeout, surfaces as CRCErrorException.
				throw new CRCErrorException();
			}
		}
	}
	class CRCErrorException:Exception{}

}
