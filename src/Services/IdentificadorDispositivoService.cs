/*
 * Returns a persistent per-device identifier, reading it from secure storage, creating and saving
 * a new GUID when none exists, and falling back to app preferences whenever any secure-storage
 * call throws.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Maui.Storage;

namespace PrivoLor.Services
{
    public class IdentificadorDispositivoService : IIdentificadorDispositivoService
    {
        private const string Key = "IdentificadorDispositivo";

        public async Task<string> ObtenerIdentificadorAsync()
        {
            try
            {
                var id = await SecureStorage.GetAsync(Key);
                // An empty stored value counts as missing and gets replaced.
                if (!string.IsNullOrEmpty(id))
                {
                    return id;
                }

                // Sin ID guardado, generar uno nuevo y guardarlo
                id = Guid.NewGuid().ToString();
                // If this write throws, the catch discards this GUID and stores a different one in
                // Preferences.
                await SecureStorage.SetAsync(Key, id);
                return id;
            }
            catch (Exception)
            {
                // Fallback a Preferences si SecureStorage no está disponible
                var stored = Preferences.Default.Get<string?>(Key, null);
                if (stored != null)
                {
                    return stored;
                }
                var newId = Guid.NewGuid().ToString();
                Preferences.Default.Set(Key, newId);
                return newId;
            }
        }
    }
}
