// Stand-in for nopCommerce's Nop.Services.Configuration: settings per store, kept as JSON values, with fallback to store 0.
using System.Linq.Expressions;
using System.Text.Json;
using Nop.Core.Configuration;
using Nop.Core.Domain.Configuration;
using Nop.Data;

namespace Nop.Services.Configuration
{
    public interface ISettingService
    {
        Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();
        Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new();
        Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new();
        Task DeleteSettingAsync<T>() where T : ISettings, new();
        Task ClearCacheAsync();
    }

    public class SettingService(IRepository<Setting> settingRepository) : ISettingService
    {
        private static string GetKey<T>(string propertyName) => $"{typeof(T).Name}.{propertyName}".ToLowerInvariant();

        private static string GetKey<T, TPropType>(Expression<Func<T, TPropType>> keySelector) => GetKey<T>(((MemberExpression)keySelector.Body).Member.Name);

        private string GetValue(string key, int storeId) => settingRepository.Table.FirstOrDefault(s => s.Name == key && s.StoreId == storeId)?.Value;

        private void SetValue(string key, object value, int storeId)
        {
            settingRepository.Delete(s => s.Name == key && s.StoreId == storeId);
            settingRepository.Insert(new Setting { Name = key, Value = JsonSerializer.Serialize(value), StoreId = storeId });
        }

        public Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new()
        {
            var result = new T();
            foreach (var property in typeof(T).GetProperties().Where(p => p.CanWrite))
            {
                // Values are JSON text here and fall back to store 0, as in nopCommerce;
                // nopCommerce itself stores plain strings through type converters, so string
                // values differ in form between the two.
                var value = GetValue(GetKey<T>(property.Name), storeId) ?? GetValue(GetKey<T>(property.Name), 0);
                if (value != null)
                    property.SetValue(result, JsonSerializer.Deserialize(value, property.PropertyType));
            }

            return Task.FromResult(result);
        }

        public Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
        {
            foreach (var property in typeof(T).GetProperties().Where(p => p.CanWrite))
                SetValue(GetKey<T>(property.Name), property.GetValue(settings), storeId);
            return Task.CompletedTask;
        }

        public Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new()
        {
            SetValue(GetKey(keySelector), keySelector.Compile()(settings), storeId);
            return Task.CompletedTask;
        }

        public Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new()
        {
            if (overrideForStore || storeId == 0)
                return SaveSettingAsync(settings, keySelector, storeId, clearCache);

            var key = GetKey(keySelector);
            settingRepository.Delete(s => s.Name == key && s.StoreId == storeId);
            return Task.CompletedTask;
        }

        public Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new()
        {
            return Task.FromResult(GetValue(GetKey(keySelector), storeId) != null);
        }

        public Task DeleteSettingAsync<T>() where T : ISettings, new()
        {
            var prefix = GetKey<T>(string.Empty);
            // Removes every key that starts with the type's lowercased name and a dot; nopCommerce
            // removes only the keys of T's own properties.
            settingRepository.Delete(s => s.Name.StartsWith(prefix));
            return Task.CompletedTask;
        }

        /// <summary>The stand-in keeps no cache</summary>
        public Task ClearCacheAsync() => Task.CompletedTask;
    }
}
