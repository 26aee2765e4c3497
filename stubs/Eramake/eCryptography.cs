// Reemplazo de eCryptography (Eramake), que no se sirve en el registro de paquetes.
// Cifrado propio y determinista: AES-256 en modo CBC con clave e IV fijos derivados con SHA-256,
// el mismo texto da siempre el mismo resultado en Base64, que es lo que guarda Usuarios.Password.
using System.Security.Cryptography;
using System.Text;

namespace Eramake
{
    public static class eCryptography
    {
        private static readonly byte[] Clave = SHA256.HashData(Encoding.UTF8.GetBytes("LectorQRCyvotor.Clave"));
        private static readonly byte[] Vector = MD5.HashData(Encoding.UTF8.GetBytes("LectorQRCyvotor.Vector"));

        public static string Encrypt(string texto)
        {
            using var aes = Aes.Create();
            aes.Key = Clave;
            byte[] cifrado = aes.EncryptCbc(Encoding.UTF8.GetBytes(texto ?? ""), Vector);
            return Convert.ToBase64String(cifrado);
        }
    }
}
