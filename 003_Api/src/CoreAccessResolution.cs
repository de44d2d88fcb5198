using Core.Application.One;
using Microsoft.AspNetCore.Http;

public sealed record CoreAccessResolution(
    bool Allowed,
    CoreWriteAuthorization Authorization,
    IResult? Result);
