// Binds NtkService, checks the service's health, reads the bound application, then asks a user to approve a sign-in
// and prints the answer. Once approved, it registers a key with the answer's keytoken and looks it up.
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using Ixrivex.SDK;

if (args.Length != 5)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <api endpoint> <access id> <client id> <client secret> <username>");
    return 2;
}

var service = new NtkService(args[0], args[1]);
var token = await service.Bind(args[2], args[3], new List<string>());
Console.WriteLine($"Bound to {service.BoundParams.ApplicationEndpoint} until {token.ValidBefore:u}");
Console.WriteLine("Health: " + string.Join(", ", await service.PerformHealthCheck()));
var application = await service.GetBoundApplication();
Console.WriteLine($"Application: {application.AccessId} ({application.DisplayName})");

Console.WriteLine($"Asking {args[4]} to approve the sign-in...");
var response = await service.PerformFullVerification(args[4], "login", "Sign in to the Ixrivex SDK example", args[4]);
Console.WriteLine($"Granted: {response.ApprovalGranted}, rejected: {response.ApprovalRejected}, expired: {response.Expired}");
Console.WriteLine($"User: {response.UserName} (id {response.UserId}, {response.FullName}), keytoken: {response.KeyToken}");
if (!response.ApprovalGranted)
{
    return 1;
}

var store = new MemoryCypherStore();
var key = await service.RegisterKey(response.KeyToken, store);
Console.WriteLine($"Registered key {key.Uuid} ({key.KeyType}), valid before {key.ValidBefore:u}");
Console.WriteLine("By uuid: " + await service.GetKey(key.Uuid, store));
Console.WriteLine("By user id: " + await service.GetUserKey(response.UserId));
return 0;

// Keeps the keys in memory for the example's run.
class MemoryCypherStore : INtkCypherStore
{
    readonly Dictionary<string, Tuple<byte[], byte[], int>> keys = new Dictionary<string, Tuple<byte[], byte[], int>>();

    public void StoreKey(string keyUuid, byte[] privKey, byte[] pubKey, int expires) => keys[keyUuid] = Tuple.Create(privKey, pubKey, expires);

    public Tuple<byte[], byte[], int> GetKey(string keyUuid) => keys.GetValueOrDefault(keyUuid);
}
