using BaseAdapterTransport.Core.Transport.Impl;
using DevCloudClient;
using System;

namespace BaseAdapterTransport.Core.Transport.Impl
{
    /// <summary>
    /// Аргументы события "Получены данные из облака"
    /// </summary>
    public class CloudProxyDataEventArgs : EventArgs
    {
        /// <summary>
        /// ИД-код О.У., от лица которого получены данные
        /// </summary>
        public string IdSn { get; internal set; }

        /// <summary>
        /// Данные
        /// </summary>
        public byte[] Data { get; internal set; }
    }

    /// <summary>
    /// Встраивает сторожа между PC и устройством
    /// </summary>
    public class CryptoUsb : CryptoWebPort
    {
        #region Конструкторы
        /// <summary>
        /// Создает объект
        /// </summary>
        /// <param name="transport">транспортный канал</param>
        /// <param name="md5">Ссылка на массив MD5</param>
        public CryptoUsb(ITransportChannel transport, byte[] md5) : base(transport, md5, true)
        {
        }
        #endregion

        #region prot: Переопределенные методы
        protected override byte[] GetPack1()
        {
            byte[] data = new byte[]
            {
                0x86,0x6,0x1,
                this.clientRnd[0],this.clientRnd[1], this.clientRnd[2], this.clientRnd[3],
                0
            };
            // The last byte is a checksum: GetXOR over the first Length-1 bytes, so it must be
            // computed after all other bytes are filled.
            data[data.Length - 1] = GetXOR(data, data.Length - 1);
            return data;
        }

        protected override byte[] GetPack2(byte[] md5PassHashed)
        {
            byte[] data = new byte[19];
            data[0] = 0x91;
            data[1] = 0x07;
            // Copies exactly 16 bytes, the MD5 size; md5PassHashed shorter than 16 throws
            // IndexOutOfRangeException.
            for (int i = 0; i < 16; i++)
            {
                data[2 + i] = md5PassHashed[i];
            }
            // Byte 18 holds the XOR of bytes 0..17, written last for the same reason as in
            // GetPack1.
            data[18] = GetXOR(data, 18);
            return data;
        }

        protected override bool CheckResponseForStep1(byte[] response, out byte[] serverRandom)
        {
            serverRandom = null;
            // Accepts only an 8-byte reply with the high bit of byte 0 set and a matching XOR in
            // its last byte; anything else leaves serverRandom null and returns false.
            if (response != null && response.Length == 8 &&
                (response[0] & 0x80) != 0 &&
                GetXOR(response, response.Length - 1) == response[response.Length - 1])
            {
                // Bytes 3..6 mirror where GetPack1 places clientRnd.
                serverRandom = new byte[]
                {
                    response[3], response[4],
                    response[5], response[6]
                };
                return true;
            }
            return false;
        }
        #endregion
    }
}
