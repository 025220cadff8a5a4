/*
 * Starts the web program for one gateway. StartAsync registers the controllers and views of every
 * adapter assembly and shares one ApplicationState with the controllers. It then awaits
 * ConnectAsync before starting the server. ConnectAsync reads the Gateway section, creates the
 * adapter by name, connects and stores the contracts in the shared state. An error the adapter
 * reports is only printed, so the server still starts, with an empty contract list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Razor.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using TRuDI.Backend.Application;
using TRuDI.HanAdapter.Interface;

[assembly: RazorCompiledItem(typeof(AspNetCore._Views_Contracts_Index_cshtml), "mvc.1.0.view", "/Views/Contracts/Index.cshtml")]

namespace TRuDI.Backend
{
    public static class Program
    {
        /// <summary>The adapters the setting Gateway:Adapter names.</summary>
        public static readonly Dictionary<string, Type> Adapters = new Dictionary<string, Type>
        {
            ["Synonix"] = typeof(HanAdapter.Synonix.HanAdapterSynonix),
            ["MibeLor"] = typeof(HanAdapter.MibeLor.HanAdapterMibeLor),
            ["Renvavio"] = typeof(HanAdapter.Renvavio.HanAdapterRenvavio),
            ["PrireVik"] = typeof(HanAdapter.PrireVik.HanAdapterPrireVik),
            ["Caltetia"] = typeof(HanAdapter.Caltetia.HanAdapterCaltetia),
            ["EvteLix"] = typeof(HanAdapter.EvteLix.HanAdapterEvteLix),
        };

        public static async Task Main(string[] args)
        {
            // StartAsync returns once the server has started; waiting here keeps the process
            // running until shutdown.
            var app = await StartAsync(args);
            await app.WaitForShutdownAsync();
        }

        /// <summary>
        /// Connects to the gateway the settings name, loads the contracts and starts the web
        /// program (Gateway:Adapter, Gateway:Address, Gateway:Port, Gateway:DeviceId, and
        /// Gateway:User with Gateway:Password or Gateway:Pkcs12File with Gateway:Password).
        /// </summary>
        public static async Task<WebApplication> StartAsync(string[] args)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ApplicationName = typeof(Program).Assembly.GetName().Name });
            var mvc = builder.Services.AddControllersWithViews();
            // Adds each adapter assembly as an application part so that its views and view
            // components, such as the types IHanAdapter names, can be found.
            foreach (var adapter in Adapters.Values)
            {
                mvc.AddApplicationPart(adapter.Assembly);
            }

            // Created here rather than by the container so that ConnectAsync fills the same
            // instance the controllers receive.
            var state = new ApplicationState();
            builder.Services.AddSingleton(state);

            var app = builder.Build();
            // The node_modules folder under the content root is served at /lib only if it exists.
            var packages = Path.Combine(builder.Environment.ContentRootPath, "node_modules");
            if (Directory.Exists(packages))
            {
                app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(packages), RequestPath = "/lib" });
            }

            // A request with no path goes to Contracts/Index.
            app.MapControllerRoute("default", "{controller=Contracts}/{action=Index}");

            // Connecting before StartAsync means the first page already sees the contracts, or an
            // empty list if loading them failed.
            await ConnectAsync(state, builder.Configuration.GetSection("Gateway"));
            await app.StartAsync();
            return app;
        }

        private static async Task ConnectAsync(ApplicationState state, IConfiguration gateway)
        {
            state.DeviceId = gateway["DeviceId"];
            // The setting must be one of the keys in Adapters; an unknown name makes this lookup
            // throw KeyNotFoundException.
            state.Adapter = (IHanAdapter)Activator.CreateInstance(Adapters[gateway["Adapter"]]);
            // Address must be a literal IP address, since IPAddress.Parse doesn't resolve host
            // names.
            var endpoint = new IPEndPoint(IPAddress.Parse(gateway["Address"]), int.Parse(gateway["Port"]));
            // Pads the percentage to four columns, so progress of unknown size prints as "  -1 % "
            // and then the message.
            void Progress(ProgressInfo info) => Console.WriteLine($"{info.Progress,4} % {info.Message}");

            // Pkcs12File takes precedence: when it is set, User is ignored and Password unlocks
            // the file. Both paths use a 30-second timeout, no maker settings and no cancellation.
            var (_, error) = gateway["Pkcs12File"] != null
                ? await state.Adapter.Connect(state.DeviceId, endpoint, File.ReadAllBytes(gateway["Pkcs12File"]), gateway["Password"],
                    new Dictionary<string, string>(), TimeSpan.FromSeconds(30), CancellationToken.None, Progress)
                : await state.Adapter.Connect(state.DeviceId, endpoint, gateway["User"], gateway["Password"],
                    new Dictionary<string, string>(), TimeSpan.FromSeconds(30), CancellationToken.None, Progress);
            if (error == null)
            {
                IReadOnlyList<ContractInfo> contracts;
                (contracts, error) = await state.Adapter.LoadAvailableContracts(CancellationToken.None, Progress);
                if (contracts != null)
                {
                    state.SetContracts(contracts);
                }
            }

            if (error != null)
            {
                Console.WriteLine($"Fehler: {error}");
            }
        }
    }
}
