// Stands in for the Braintree billing package, which is not served here; billing services are not
// rebuilt. This plain stand-in reaches no billing service: creating a customer fails and every
// customer it is asked about is not found, so the project's code takes its own "billing failed"
// paths and nothing is ever taken as paid.
using System.Threading.Tasks;

namespace Braintree
{
    public class Environment
    {
        public static readonly Environment PRODUCTION = new Environment();
        public static readonly Environment SANDBOX = new Environment();
    }

    public class BraintreeGateway
    {
        public Environment Environment { get; set; }
        public string MerchantId { get; set; }
        public string PublicKey { get; set; }
        public string PrivateKey { get; set; }

        public CustomerGateway Customer { get; } = new CustomerGateway();
    }

    public class CustomerGateway
    {
        public Task<Result<Customer>> CreateAsync(CustomerRequest request)
        {
            return Task.FromResult(Result<Customer>.Failure("Billing service not available: customer not created."));
        }

        public Task<Result<Customer>> UpdateAsync(string id, CustomerRequest request)
        {
            return Task.FromResult(Result<Customer>.Failure($"Customer {id} not found."));
        }
    }

    public class CustomerRequest
    {
        public string Id { get; set; }
        public string Email { get; set; }
        public string FirstName { get; set; }
    }

    public class Customer
    {
    }

    public class Result<T>
    {
        public string Message { get; private set; }

        public bool IsSuccess() => false;

        internal static Result<T> Failure(string message) => new Result<T> { Message = message };
    }

    public class ValidationError
    {
        public string Message { get; set; }
    }
}
