// Stand-in for nopCommerce (not its source): Nop.Core base types -- BaseEntity, NopException, CommonHelper, work and store context.
using System.Net.Mail;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;

namespace Nop.Core
{
    /// <summary>Base of every stored entity.</summary>
    public abstract class BaseEntity
    {
        public int Id { get; set; }
    }

    /// <summary>Error raised by the store.</summary>
    public class NopException : Exception
    {
        public NopException(string message) : base(message)
        {
        }
    }

    /// <summary>Small helpers.</summary>
    public static class CommonHelper
    {
        /// <summary>True when the text is one well-formed e-mail address.</summary>
        public static bool IsValidEmail(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
                return false;

            email = email.Trim();
            if (email.Length > 254 || email.Contains(' '))
                return false;

            try
            {
                var address = new MailAddress(email);
                var at = address.Address.LastIndexOf('@');
                return address.Address == email && at > 0 && address.Host.Contains('.') && !address.Host.StartsWith('.') && !address.Host.EndsWith('.');
            }
            catch (FormatException)
            {
                return false;
            }
        }
    }

    /// <summary>The current customer, language and currency.</summary>
    public interface IWorkContext
    {
        Task<Customer> GetCurrentCustomerAsync();

        Task SetCurrentCustomerAsync(Customer customer = null);

        Task<Language> GetWorkingLanguageAsync();

        Task SetWorkingLanguageAsync(Language language);

        Task<Currency> GetWorkingCurrencyAsync();

        Task SetWorkingCurrencyAsync(Currency currency);
    }

    /// <summary>The current store.</summary>
    public interface IStoreContext
    {
        Task<Store> GetCurrentStoreAsync();

        Task<int> GetActiveStoreScopeConfigurationAsync();
    }

    /// <summary>Work context holding its values in memory (register it per request or give it the defaults).</summary>
    public class WorkContext : IWorkContext
    {
        private Customer _customer;
        private Language _language;
        private Currency _currency;

        public WorkContext(Customer customer, Language language, Currency currency)
        {
            _customer = customer;
            _language = language;
            _currency = currency;
        }

        public Task<Customer> GetCurrentCustomerAsync() => Task.FromResult(_customer);

        public Task SetCurrentCustomerAsync(Customer customer = null)
        {
            _customer = customer;
            return Task.CompletedTask;
        }

        public Task<Language> GetWorkingLanguageAsync() => Task.FromResult(_language);

        public Task SetWorkingLanguageAsync(Language language)
        {
            _language = language;
            return Task.CompletedTask;
        }

        public Task<Currency> GetWorkingCurrencyAsync() => Task.FromResult(_currency);

        public Task SetWorkingCurrencyAsync(Currency currency)
        {
            _currency = currency;
            return Task.CompletedTask;
        }
    }

    /// <summary>Store context holding the current store and the store scope chosen in the admin (0 = all stores).</summary>
    public class StoreContext : IStoreContext
    {
        private readonly Store _store;

        public StoreContext(Store store, int activeStoreScope = 0)
        {
            _store = store;
            ActiveStoreScope = activeStoreScope;
        }

        /// <summary>Store id the admin configures (0 = all stores).</summary>
        public int ActiveStoreScope { get; set; }

        public Task<Store> GetCurrentStoreAsync() => Task.FromResult(_store);

        public Task<int> GetActiveStoreScopeConfigurationAsync() => Task.FromResult(ActiveStoreScope);
    }
}

namespace Nop.Core.Configuration
{
    /// <summary>Marks a settings class (its properties are stored by the setting service).</summary>
    public interface ISettings
    {
    }
}
