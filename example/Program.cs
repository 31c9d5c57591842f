/*
 * Loads configuration from a remote web API and prints every key and value.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.WebApi;
using System;

// The base URI comes first; optional second and third arguments are the app key and secret, passed
// as null when absent.
var configuration = new ConfigurationBuilder()
    .AddWebApiConfig(new Uri(args[0]), "api/configuration", true, "api/token", args.Length > 1 ? args[1] : null, args.Length > 2 ? args[2] : null)
    .Build();

foreach (var pair in configuration.AsEnumerable())
    Console.WriteLine($"{pair.Key} = {pair.Value}");
