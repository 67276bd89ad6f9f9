// Stand-in for nopCommerce (not its source): customer service (Nop.Services.Customers), in memory.
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Data;

namespace Nop.Services.Customers;

/// <summary>Customers and their addresses.</summary>
public interface ICustomerService
{
    Task<Customer> GetCustomerByIdAsync(int customerId);

    /// <summary>The customer's billing address; null when none is set.</summary>
    Task<Address> GetCustomerBillingAddressAsync(Customer customer);

    /// <summary>The customer's shipping address; null when none is set.</summary>
    Task<Address> GetCustomerShippingAddressAsync(Customer customer);
}

/// <summary><see cref="ICustomerService"/> over the customer and address repositories.</summary>
public class CustomerService : ICustomerService
{
    private readonly IRepository<Customer> _customerRepository;
    private readonly IRepository<Address> _addressRepository;

    public CustomerService(IRepository<Customer> customerRepository, IRepository<Address> addressRepository)
    {
        _customerRepository = customerRepository;
        _addressRepository = addressRepository;
    }

    public async Task<Customer> GetCustomerByIdAsync(int customerId)
    {
        return customerId <= 0 ? null : await _customerRepository.GetByIdAsync(customerId);
    }

    public async Task<Address> GetCustomerBillingAddressAsync(Customer customer)
    {
        ArgumentNullException.ThrowIfNull(customer);
        return await _addressRepository.GetByIdAsync(customer.BillingAddressId);
    }

    public async Task<Address> GetCustomerShippingAddressAsync(Customer customer)
    {
        ArgumentNullException.ThrowIfNull(customer);
        return await _addressRepository.GetByIdAsync(customer.ShippingAddressId);
    }
}
