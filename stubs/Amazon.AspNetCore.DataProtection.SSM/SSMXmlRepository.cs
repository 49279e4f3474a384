// Stands in for Amazon.AspNetCore.DataProtection.SSM, which is not served here: keeps the
// data-protection key ring in the Systems Manager parameter store, one SecureString parameter per
// key under the given path, through the served SSM client that the application registers.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Amazon.SimpleSystemsManagement;
using Amazon.SimpleSystemsManagement.Model;
using Microsoft.AspNetCore.DataProtection.Repositories;

namespace Amazon.AspNetCore.DataProtection.SSM
{
    public class SSMXmlRepository : IXmlRepository
    {
        private readonly IAmazonSimpleSystemsManagement _Client;
        private readonly string _ParameterNamePrefix;

        public SSMXmlRepository(IAmazonSimpleSystemsManagement client, string parameterNamePrefix)
        {
            _Client = client;
            _ParameterNamePrefix = "/" + parameterNamePrefix.Trim('/') + "/";
        }

        public IReadOnlyCollection<XElement> GetAllElements()
        {
            var elements = new List<XElement>();
            string nextToken = null;
            do
            {
                var response = _Client.GetParametersByPathAsync(new GetParametersByPathRequest
                {
                    Path = _ParameterNamePrefix,
                    WithDecryption = true,
                    NextToken = nextToken
                }).GetAwaiter().GetResult();
                elements.AddRange((response.Parameters ?? new List<Parameter>()).Select(p => XElement.Parse(p.Value)));
                nextToken = response.NextToken;
            } while (!string.IsNullOrEmpty(nextToken));
            return elements.AsReadOnly();
        }

        public void StoreElement(XElement element, string friendlyName)
        {
            _Client.PutParameterAsync(new PutParameterRequest
            {
                Name = _ParameterNamePrefix + friendlyName,
                Value = element.ToString(SaveOptions.DisableFormatting),
                Type = ParameterType.SecureString,
                Overwrite = true
            }).GetAwaiter().GetResult();
        }
    }
}
