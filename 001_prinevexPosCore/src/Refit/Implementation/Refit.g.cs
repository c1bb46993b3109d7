namespace Refit.Implementation
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Net;
    using global::System.Net.Http;
    using global::System.Net.Http.Headers;
    using global::System.Runtime.CompilerServices;
    using global::System.Text;
    using global::System.Text.Json;
    using global::System.Threading;
    using global::System.Threading.Tasks;
    using global::System.Linq;
    using global::System.Diagnostics.CodeAnalysis;
    using global::Refit;
    using global::prinevex.Pos.Core.Sync;

    [ExcludeFromCodeCoverage]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
    [global::System.Reflection.Obfuscation(Exclude=true)]
    [prinevex.Pos.CoreRefitInternalGenerated.Preserve]
    internal static class Generated
    {

        [global::System.Runtime.CompilerServices.ModuleInitializer]
        [global::System.Diagnostics.CodeAnalysis.DynamicDependency(global::System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.All, typeof(Generated))]
        public static void Initialize()
        {
            global::Refit.RestService.RegisterGeneratedFactory<global::prinevex.Pos.Core.Sync.IServerApi>((client, requestBuilder) => new prinevexPosCoreSyncIServerApi(client, requestBuilder));
        }

        [ExcludeFromCodeCoverage]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
        [global::System.Reflection.Obfuscation(Exclude=true)]
        [prinevex.Pos.CoreRefitInternalGenerated.Preserve]
        private class prinevexPosCoreSyncIServerApi: global::prinevex.Pos.Core.Sync.IServerApi
        {
            /// <inheritdoc />
            public HttpClient Client { get; }
            readonly IRequestBuilder requestBuilder;

            /// <inheritdoc />
            public prinevexPosCoreSyncIServerApi(HttpClient client, IRequestBuilder requestBuilder)
            {
                Client = client;
                this.requestBuilder = requestBuilder;
            }



            /// <inheritdoc />
            public async Task<global::prinevex.Shared.Pos.V1.PosSyncResponse> SyncAsync(DateTime? since, CancellationToken ct)
            {
                var arguments = new object[] { since, ct };
                var __builderRequestFactory = requestBuilder.BuildRestResultFuncForMethod("SyncAsync", new Type[] { typeof(DateTime?), typeof(CancellationToken) }, null);

                try
                {
                    return await ((Task<global::prinevex.Shared.Pos.V1.PosSyncResponse>)__builderRequestFactory(Client, arguments)).ConfigureAwait(false);
                }
                catch(global::System.Exception __ex)
                {
                    throw __ex;
                }
            }
            global::System.Threading.Tasks.Task<global::prinevex.Shared.Pos.V1.PosSyncResponse> global::prinevex.Pos.Core.Sync.IServerApi.SyncAsync(global::System.DateTime? since, global::System.Threading.CancellationToken ct)
                => this.SyncAsync(since, ct);


            /// <inheritdoc />
            public async Task<global::prinevex.Shared.Pos.V1.PosSaleBatchResponse> AcceptSalesAsync(global::prinevex.Shared.Pos.V1.PosSaleBatchDto batch, CancellationToken ct)
            {
                var arguments = new object[] { batch, ct };
                var __builderRequestFactory = requestBuilder.BuildRestResultFuncForMethod("AcceptSalesAsync", new Type[] { typeof(global::prinevex.Shared.Pos.V1.PosSaleBatchDto), typeof(CancellationToken) }, null);

                try
                {
                    return await ((Task<global::prinevex.Shared.Pos.V1.PosSaleBatchResponse>)__builderRequestFactory(Client, arguments)).ConfigureAwait(false);
                }
                catch(global::System.Exception __ex)
                {
                    throw __ex;
                }
            }
            global::System.Threading.Tasks.Task<global::prinevex.Shared.Pos.V1.PosSaleBatchResponse> global::prinevex.Pos.Core.Sync.IServerApi.AcceptSalesAsync(global::prinevex.Shared.Pos.V1.PosSaleBatchDto batch, global::System.Threading.CancellationToken ct)
                => this.AcceptSalesAsync(batch, ct);


            /// <inheritdoc />
            public async Task<global::prinevex.Shared.Pos.V1.PosVersionDto> VersionAsync(CancellationToken ct)
            {
                var arguments = new object[] { ct };
                var __builderRequestFactory = requestBuilder.BuildRestResultFuncForMethod("VersionAsync", new Type[] { typeof(CancellationToken) }, null);

                try
                {
                    return await ((Task<global::prinevex.Shared.Pos.V1.PosVersionDto>)__builderRequestFactory(Client, arguments)).ConfigureAwait(false);
                }
                catch(global::System.Exception __ex)
                {
                    throw __ex;
                }
            }
            global::System.Threading.Tasks.Task<global::prinevex.Shared.Pos.V1.PosVersionDto> global::prinevex.Pos.Core.Sync.IServerApi.VersionAsync(global::System.Threading.CancellationToken ct)
                => this.VersionAsync(ct);


            /// <inheritdoc />
            public async Task<global::prinevex.Shared.Pos.V1.LoyaltyCardSyncDto> LoyaltyCardAsync(string q, CancellationToken ct)
            {
                var arguments = new object[] { q, ct };
                var __builderRequestFactory = requestBuilder.BuildRestResultFuncForMethod("LoyaltyCardAsync", new Type[] { typeof(string), typeof(CancellationToken) }, null);

                try
                {
                    return await ((Task<global::prinevex.Shared.Pos.V1.LoyaltyCardSyncDto>)__builderRequestFactory(Client, arguments)).ConfigureAwait(false);
                }
                catch(global::System.Exception __ex)
                {
                    throw __ex;
                }
            }
            global::System.Threading.Tasks.Task<global::prinevex.Shared.Pos.V1.LoyaltyCardSyncDto> global::prinevex.Pos.Core.Sync.IServerApi.LoyaltyCardAsync(string q, global::System.Threading.CancellationToken ct)
                => this.LoyaltyCardAsync(q, ct);


            /// <inheritdoc />
            public async Task<global::prinevex.Shared.Pos.V1.PosReturnLookupDto> ReturnLookupAsync(string number, CancellationToken ct)
            {
                var arguments = new object[] { number, ct };
                var __builderRequestFactory = requestBuilder.BuildRestResultFuncForMethod("ReturnLookupAsync", new Type[] { typeof(string), typeof(CancellationToken) }, null);

                try
                {
                    return await ((Task<global::prinevex.Shared.Pos.V1.PosReturnLookupDto>)__builderRequestFactory(Client, arguments)).ConfigureAwait(false);
                }
                catch(global::System.Exception __ex)
                {
                    throw __ex;
                }
            }
            global::System.Threading.Tasks.Task<global::prinevex.Shared.Pos.V1.PosReturnLookupDto> global::prinevex.Pos.Core.Sync.IServerApi.ReturnLookupAsync(string number, global::System.Threading.CancellationToken ct)
                => this.ReturnLookupAsync(number, ct);


            /// <inheritdoc />
            public async Task<global::prinevex.Pos.Core.Sync.MeDto> MeAsync(CancellationToken ct)
            {
                var arguments = new object[] { ct };
                var __builderRequestFactory = requestBuilder.BuildRestResultFuncForMethod("MeAsync", new Type[] { typeof(CancellationToken) }, null);

                try
                {
                    return await ((Task<global::prinevex.Pos.Core.Sync.MeDto>)__builderRequestFactory(Client, arguments)).ConfigureAwait(false);
                }
                catch(global::System.Exception __ex)
                {
                    throw __ex;
                }
            }
            global::System.Threading.Tasks.Task<global::prinevex.Pos.Core.Sync.MeDto> global::prinevex.Pos.Core.Sync.IServerApi.MeAsync(global::System.Threading.CancellationToken ct)
                => this.MeAsync(ct);


            /// <inheritdoc />
            public async Task<global::prinevex.Pos.Core.Sync.QuickCreatedProductDto> QuickCreateProductAsync(global::prinevex.Pos.Core.Sync.QuickCreateProductBody body, CancellationToken ct)
            {
                var arguments = new object[] { body, ct };
                var __builderRequestFactory = requestBuilder.BuildRestResultFuncForMethod("QuickCreateProductAsync", new Type[] { typeof(global::prinevex.Pos.Core.Sync.QuickCreateProductBody), typeof(CancellationToken) }, null);

                try
                {
                    return await ((Task<global::prinevex.Pos.Core.Sync.QuickCreatedProductDto>)__builderRequestFactory(Client, arguments)).ConfigureAwait(false);
                }
                catch(global::System.Exception __ex)
                {
                    throw __ex;
                }
            }
            global::System.Threading.Tasks.Task<global::prinevex.Pos.Core.Sync.QuickCreatedProductDto> global::prinevex.Pos.Core.Sync.IServerApi.QuickCreateProductAsync(global::prinevex.Pos.Core.Sync.QuickCreateProductBody body, global::System.Threading.CancellationToken ct)
                => this.QuickCreateProductAsync(body, ct);


            /// <inheritdoc />
            public async Task<global::System.Collections.Generic.List<global::prinevex.Pos.Core.Sync.NationalCatalogHitDto>> NationalCatalogSearchAsync(string q, CancellationToken ct)
            {
                var arguments = new object[] { q, ct };
                var __builderRequestFactory = requestBuilder.BuildRestResultFuncForMethod("NationalCatalogSearchAsync", new Type[] { typeof(string), typeof(CancellationToken) }, null);

                try
                {
                    return await ((Task<global::System.Collections.Generic.List<global::prinevex.Pos.Core.Sync.NationalCatalogHitDto>>)__builderRequestFactory(Client, arguments)).ConfigureAwait(false);
                }
                catch(global::System.Exception __ex)
                {
                    throw __ex;
                }
            }
            global::System.Threading.Tasks.Task<global::System.Collections.Generic.List<global::prinevex.Pos.Core.Sync.NationalCatalogHitDto>> global::prinevex.Pos.Core.Sync.IServerApi.NationalCatalogSearchAsync(string q, global::System.Threading.CancellationToken ct)
                => this.NationalCatalogSearchAsync(q, ct);


            /// <inheritdoc />
            public async Task<global::prinevex.Pos.Core.Sync.PagedDto<global::prinevex.Pos.Core.Sync.RetailPointDto>> RetailPointsAsync(int pageSize, CancellationToken ct)
            {
                var arguments = new object[] { pageSize, ct };
                var __builderRequestFactory = requestBuilder.BuildRestResultFuncForMethod("RetailPointsAsync", new Type[] { typeof(int), typeof(CancellationToken) }, null);

                try
                {
                    return await ((Task<global::prinevex.Pos.Core.Sync.PagedDto<global::prinevex.Pos.Core.Sync.RetailPointDto>>)__builderRequestFactory(Client, arguments)).ConfigureAwait(false);
                }
                catch(global::System.Exception __ex)
                {
                    throw __ex;
                }
            }
            global::System.Threading.Tasks.Task<global::prinevex.Pos.Core.Sync.PagedDto<global::prinevex.Pos.Core.Sync.RetailPointDto>> global::prinevex.Pos.Core.Sync.IServerApi.RetailPointsAsync(int pageSize, global::System.Threading.CancellationToken ct)
                => this.RetailPointsAsync(pageSize, ct);


            /// <inheritdoc />
            public async Task<global::prinevex.Pos.Core.Sync.PagedDto<global::prinevex.Pos.Core.Sync.MoneyAccountDto>> MoneyAccountsAsync(int pageSize, CancellationToken ct)
            {
                var arguments = new object[] { pageSize, ct };
                var __builderRequestFactory = requestBuilder.BuildRestResultFuncForMethod("MoneyAccountsAsync", new Type[] { typeof(int), typeof(CancellationToken) }, null);

                try
                {
                    return await ((Task<global::prinevex.Pos.Core.Sync.PagedDto<global::prinevex.Pos.Core.Sync.MoneyAccountDto>>)__builderRequestFactory(Client, arguments)).ConfigureAwait(false);
                }
                catch(global::System.Exception __ex)
                {
                    throw __ex;
                }
            }
            global::System.Threading.Tasks.Task<global::prinevex.Pos.Core.Sync.PagedDto<global::prinevex.Pos.Core.Sync.MoneyAccountDto>> global::prinevex.Pos.Core.Sync.IServerApi.MoneyAccountsAsync(int pageSize, global::System.Threading.CancellationToken ct)
                => this.MoneyAccountsAsync(pageSize, ct);


            /// <inheritdoc />
            public async Task<global::System.Collections.Generic.List<global::prinevex.Pos.Core.Sync.ShiftAccountDto>> ShiftAccountsAsync(CancellationToken ct)
            {
                var arguments = new object[] { ct };
                var __builderRequestFactory = requestBuilder.BuildRestResultFuncForMethod("ShiftAccountsAsync", new Type[] { typeof(CancellationToken) }, null);

                try
                {
                    return await ((Task<global::System.Collections.Generic.List<global::prinevex.Pos.Core.Sync.ShiftAccountDto>>)__builderRequestFactory(Client, arguments)).ConfigureAwait(false);
                }
                catch(global::System.Exception __ex)
                {
                    throw __ex;
                }
            }
            global::System.Threading.Tasks.Task<global::System.Collections.Generic.List<global::prinevex.Pos.Core.Sync.ShiftAccountDto>> global::prinevex.Pos.Core.Sync.IServerApi.ShiftAccountsAsync(global::System.Threading.CancellationToken ct)
                => this.ShiftAccountsAsync(ct);


            /// <inheritdoc />
            public async Task<ApiResponse<global::prinevex.Pos.Core.Sync.CurrentShiftDto>> CurrentShiftAsync(Guid retailPointId, CancellationToken ct)
            {
                var arguments = new object[] { retailPointId, ct };
                var __builderRequestFactory = requestBuilder.BuildRestResultFuncForMethod("CurrentShiftAsync", new Type[] { typeof(Guid), typeof(CancellationToken) }, null);

                try
                {
                    return await ((Task<ApiResponse<global::prinevex.Pos.Core.Sync.CurrentShiftDto>>)__builderRequestFactory(Client, arguments)).ConfigureAwait(false);
                }
                catch(global::System.Exception __ex)
                {
                    throw __ex;
                }
            }
            global::System.Threading.Tasks.Task<ApiResponse<global::prinevex.Pos.Core.Sync.CurrentShiftDto>> global::prinevex.Pos.Core.Sync.IServerApi.CurrentShiftAsync(global::System.Guid retailPointId, global::System.Threading.CancellationToken ct)
                => this.CurrentShiftAsync(retailPointId, ct);


            /// <inheritdoc />
            public async Task<global::prinevex.Pos.Core.Sync.OpenShiftResultDto> OpenShiftAsync(global::prinevex.Pos.Core.Sync.OpenShiftBody body, CancellationToken ct)
            {
                var arguments = new object[] { body, ct };
                var __builderRequestFactory = requestBuilder.BuildRestResultFuncForMethod("OpenShiftAsync", new Type[] { typeof(global::prinevex.Pos.Core.Sync.OpenShiftBody), typeof(CancellationToken) }, null);

                try
                {
                    return await ((Task<global::prinevex.Pos.Core.Sync.OpenShiftResultDto>)__builderRequestFactory(Client, arguments)).ConfigureAwait(false);
                }
                catch(global::System.Exception __ex)
                {
                    throw __ex;
                }
            }
            global::System.Threading.Tasks.Task<global::prinevex.Pos.Core.Sync.OpenShiftResultDto> global::prinevex.Pos.Core.Sync.IServerApi.OpenShiftAsync(global::prinevex.Pos.Core.Sync.OpenShiftBody body, global::System.Threading.CancellationToken ct)
                => this.OpenShiftAsync(body, ct);


            /// <inheritdoc />
            public async Task<global::prinevex.Pos.Core.Sync.CloseShiftResultDto> CloseShiftAsync(Guid id, global::prinevex.Pos.Core.Sync.CloseShiftBody body, CancellationToken ct)
            {
                var arguments = new object[] { id, body, ct };
                var __builderRequestFactory = requestBuilder.BuildRestResultFuncForMethod("CloseShiftAsync", new Type[] { typeof(Guid), typeof(global::prinevex.Pos.Core.Sync.CloseShiftBody), typeof(CancellationToken) }, null);

                try
                {
                    return await ((Task<global::prinevex.Pos.Core.Sync.CloseShiftResultDto>)__builderRequestFactory(Client, arguments)).ConfigureAwait(false);
                }
                catch(global::System.Exception __ex)
                {
                    throw __ex;
                }
            }
            global::System.Threading.Tasks.Task<global::prinevex.Pos.Core.Sync.CloseShiftResultDto> global::prinevex.Pos.Core.Sync.IServerApi.CloseShiftAsync(global::System.Guid id, global::prinevex.Pos.Core.Sync.CloseShiftBody body, global::System.Threading.CancellationToken ct)
                => this.CloseShiftAsync(id, body, ct);


            /// <inheritdoc />
            public async Task DrawerAsync(Guid id, global::prinevex.Pos.Core.Sync.DrawerBody body, CancellationToken ct)
            {
                var arguments = new object[] { id, body, ct };
                var __builderRequestFactory = requestBuilder.BuildRestResultFuncForMethod("DrawerAsync", new Type[] { typeof(Guid), typeof(global::prinevex.Pos.Core.Sync.DrawerBody), typeof(CancellationToken) }, null);

                try
                {
                    await ((Task)__builderRequestFactory(Client, arguments)).ConfigureAwait(false);
                    return;
                }
                catch(global::System.Exception __ex)
                {
                    throw __ex;
                }
            }
            global::System.Threading.Tasks.Task global::prinevex.Pos.Core.Sync.IServerApi.DrawerAsync(global::System.Guid id, global::prinevex.Pos.Core.Sync.DrawerBody body, global::System.Threading.CancellationToken ct)
                => this.DrawerAsync(id, body, ct);


            /// <inheritdoc />
            public async Task<global::prinevex.Pos.Core.Sync.ShiftReportDto> ShiftReportAsync(Guid id, CancellationToken ct)
            {
                var arguments = new object[] { id, ct };
                var __builderRequestFactory = requestBuilder.BuildRestResultFuncForMethod("ShiftReportAsync", new Type[] { typeof(Guid), typeof(CancellationToken) }, null);

                try
                {
                    return await ((Task<global::prinevex.Pos.Core.Sync.ShiftReportDto>)__builderRequestFactory(Client, arguments)).ConfigureAwait(false);
                }
                catch(global::System.Exception __ex)
                {
                    throw __ex;
                }
            }
            global::System.Threading.Tasks.Task<global::prinevex.Pos.Core.Sync.ShiftReportDto> global::prinevex.Pos.Core.Sync.IServerApi.ShiftReportAsync(global::System.Guid id, global::System.Threading.CancellationToken ct)
                => this.ShiftReportAsync(id, ct);
        }
    }
}
#pragma warning restore
