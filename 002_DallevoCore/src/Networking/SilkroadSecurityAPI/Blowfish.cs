using System;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace Dallevo.Core.Networking.SilkroadSecurityAPI
{
    /// <summary>
    /// Blowfish in ECB mode over 8-byte blocks, with the cipher itself from BouncyCastle. Encode
    /// pads its input with zeros to a whole block.
    /// </summary>
    public class Blowfish
    {
        private BlowfishEngine m_encoder;
        private BlowfishEngine m_decoder;

        public void Initialize(byte[] key) => Initialize(key, 0, key.Length);

        public void Initialize(byte[] key, int offset, int length)
        {
            var parameter = new KeyParameter(key, offset, length);
            m_encoder = new BlowfishEngine();
            m_encoder.Init(true, parameter);
            m_decoder = new BlowfishEngine();
            m_decoder.Init(false, parameter);
        }

        public byte[] Encode(byte[] data, int offset, int length)
        {
            var output = new byte[(length + 7) / 8 * 8];
            Buffer.BlockCopy(data, offset, output, 0, length);
            for (int i = 0; i < output.Length; i += 8)
                m_encoder.ProcessBlock(output, i, output, i);
            return output;
        }

        /// <summary>Decodes whole blocks; the data's length must be a multiple of 8.</summary>
        public byte[] Decode(byte[] data)
        {
            if (data.Length % 8 != 0)
                throw new ArgumentException("Blowfish data must be a whole number of 8-byte blocks.", nameof(data));
            var output = new byte[data.Length];
            for (int i = 0; i < data.Length; i += 8)
                m_decoder.ProcessBlock(data, i, output, i);
            return output;
        }
    }
}
