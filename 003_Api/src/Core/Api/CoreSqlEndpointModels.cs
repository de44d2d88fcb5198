using Microsoft.AspNetCore.Http;
using Core.Domain.Products;
using Core.Application.One;
using System.Security.Cryptography;
using System.Text.Json;

namespace Core.Api
{
    public sealed record SqlValidationRequest(string Sql);
}

internal sealed record ProductLookupFallbackResult(
    ProductCandidate? Product,
    string ErrorMessage);
