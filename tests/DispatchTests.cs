/*
 * Drives the command and query dispatch services, and their legacy bus and provider forms, through
 * a SimpleInjector container that the constructor fills. Orders run through factories wired to one
 * OrderBook, which validates, maps and records every processed order, so each test can check which
 * commands got through. Ship and GetShipmentReport read the site token and can be made to throw,
 * so the legacy tests can see the token and how failures become error messages. Logger.Setup
 * writes log4net output under a fresh temporary folder, which LogText reads back to check that
 * wrapped failures were logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dalsalix.AppSuite.Common;
using Dalsalix.AppSuite.DataDefination.Core;
using Dalsalix.Zalvalor.Infrastructure.LegecyServiceProviders;
using FluentValidation.Results;
using SimpleInjector;
using Xunit;

namespace Dalsalix.Zalvalor.Infrastructure.Tests
{
    public class Order : IEntity
    {
        public int Quantity { get; set; }
    }

    public class PlaceOrder : ICommand<Order>
    {
        public int Quantity { get; set; }
    }

    public class CancelOrder : ICommand<Order>
    {
    }

    /// <summary>
    /// A single object covers all four roles the factories are given, so sync and async processing
    /// both append to the same Processed list.
    /// </summary>
    public class OrderBook : ISpecification<Order>, IDomainService<Order>, IAsyncDomainService<Order>, IEntityMapper<Order, PlaceOrder>
    {
        public List<Order> Processed { get; } = new List<Order>();

        /// <summary>
        /// A quantity of zero or less gives one failure on Quantity; for example, Quantity 0 yields
        /// "Quantity must be positive", which the tests expect as the only message of a 400
        /// response.
        /// </summary>
        public ValidationResult IsSatisfiedBy(Order order) => order.Quantity > 0
            ? new ValidationResult()
            : new ValidationResult(new[] { new ValidationFailure("Quantity", "Quantity must be positive") });

        public void Process(Order order) => Processed.Add(order);

        public Task ProcessAsync(Order order)
        {
            Processed.Add(order);
            return Task.FromResult(0);
        }

        /// <summary>
        /// Only Quantity is copied from the command into the new order.
        /// </summary>
        public Order Map(PlaceOrder command) => new Order { Quantity = command.Quantity };
    }

    public class OrderFactory : Factory<PlaceOrder, Order>
    {
    }

    public class AsyncOrderFactory : AsyncFactory<PlaceOrder, Order>
    {
    }

    public class CountOrders : IQuery<int>
    {
    }

    public class CountOrdersHandler : IQueryHandler<CountOrders, int>, IAsyncQueryHandler<CountOrders, int>
    {
        /// <summary>
        /// The sync handler returns 7 and the async one 8, so each assertion can tell which path
        /// produced the value.
        /// </summary>
        public int Handle(CountOrders query) => 7;

        public Task<int> HandleAsync(CountOrders query) => Task.FromResult(8);
    }

    public class Ship : ICommand
    {
        public string To { get; set; }
    }

    public class ShipHandler : ICommandHandler<Ship>
    {
        /// <summary>
        /// SiteToken is a settable property, not a constructor argument; the legacy bus test
        /// expects it to hold the current site token.
        /// </summary>
        public ISiteToken SiteToken { get; set; }

        public CommandResponse Handle(Ship command)
        {
            if (command.To == null)
                throw new InvalidOperationException("No address");
            var response = new CommandResponse();
            // The tenant id is placed in an error entry only so that the test can read the token
            // through ErrorMessages.
            response.SetError("Tenant", SiteToken.TenantId);
            return response;
        }
    }

    /// <summary>
    /// Through IQueryErrorResult the legacy query service can report a failure by filling
    /// StatusCode and Errors instead of throwing, as the legacy query test expects.
    /// </summary>
    public class ShipmentReport : IQueryErrorResult
    {
        public int StatusCode { get; set; }
        public ValidationResult Errors { get; set; }
        public string Tenant { get; set; }
    }

    public class GetShipmentReport : IQuery<ShipmentReport>
    {
        public bool Fail { get; set; }
    }

    public class GetShipmentReportHandler : IQueryHandler<GetShipmentReport, ShipmentReport>
    {
        public ISiteToken SiteToken { get; set; }

        public ShipmentReport Handle(GetShipmentReport query)
        {
            // The inner TimeoutException gives the failure two exception levels, and the legacy
            // test expects one error entry for each.
            if (query.Fail)
                throw new InvalidOperationException("Report failed", new TimeoutException("Store timed out"));
            return new ShipmentReport { Tenant = SiteToken.TenantId };
        }
    }

    public class DispatchTests
    {
        private readonly OrderBook orderBook = new OrderBook();
        private readonly Container container = TestServers.NewContainer();
        /// <summary>
        /// A unique temporary folder for each test instance, so log files from other tests never
        /// mix in; the "n" format is 32 hex digits without dashes.
        /// </summary>
        private readonly string logRoot = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("n"));

        /// <summary>
        /// Both factories are given the same OrderBook, and the configured instances are registered
        /// as singletons so the generic handlers the container builds get them. No handler is
        /// registered for CancelOrder, and no async handler for GetShipmentReport; the failure
        /// tests rely on these gaps.
        /// </summary>
        public DispatchTests()
        {
            var factory = new OrderFactory();
            factory.CreateFactory(orderBook, orderBook, orderBook);
            var asyncFactory = new AsyncOrderFactory();
            asyncFactory.CreateFactory(orderBook, orderBook, orderBook);
            container.RegisterSingleton<Factory<PlaceOrder, Order>>(factory);
            container.RegisterSingleton<AsyncFactory<PlaceOrder, Order>>(asyncFactory);
            container.Register<GenericCommandHandler<PlaceOrder, Order>>();
            container.Register<GenericAsyncCommandHandler<PlaceOrder, Order>>();
            container.Register<IQueryHandler<CountOrders, int>, CountOrdersHandler>();
            container.Register<IAsyncQueryHandler<CountOrders, int>, CountOrdersHandler>();
            container.Register<ICommandHandler<Ship>, ShipHandler>();
            container.Register<IQueryHandler<GetShipmentReport, ShipmentReport>, GetShipmentReportHandler>();
            // The log ends up at logRoot/Dispatch/Dispatch.log, the path LogText reads.
            Logger.Setup(logRoot, "Dispatch", "INFO");
        }

        private string LogText() => File.ReadAllText(Path.Combine(logRoot, "Dispatch", "Dispatch.log"));

        [Fact]
        public void Submit_ProcessesValidCommandsOnly()
        {
            var service = new CommandService(container);

            var valid = service.Submit(new PlaceOrder { Quantity = 2 });
            var invalid = service.Submit(new PlaceOrder { Quantity = 0 });
            // The type argument has to be given because a null literal leaves nothing to infer it
            // from.
            var none = service.Submit<Order>(null);

            Assert.Equal(200, valid.StatusCode);
            Assert.Equal(400, invalid.StatusCode);
            Assert.Equal(new[] { "Quantity must be positive" }, invalid.ErrorMessages);
            Assert.Equal(new[] { "Command null" }, none.ErrorMessages);
            // Only the quantity-2 order reached processing; the invalid and null commands did not.
            Assert.Equal(new[] { 2 }, orderBook.Processed.Select(o => o.Quantity));
        }

        [Fact]
        public void Submit_WithoutAHandler_IsLoggedAndRethrownWrapped()
        {
            // With no handler registered for CancelOrder the container throws ActivationException,
            // which the service logs and wraps in a plain Exception.
            var error = Assert.Throws<Exception>(() => new CommandService(container).Submit(new CancelOrder()));

            // GenericCommandHandler`2 is the CLR type name of a generic type with two type
            // parameters.
            Assert.StartsWith("Exception on executing handler GenericCommandHandler`2 with command", error.Message);
            Assert.IsType<ActivationException>(error.InnerException);
            Assert.Contains("Submit(command=", LogText());
        }

        [Fact]
        public async Task SubmitAsync_ProcessesValidCommandsOnly()
        {
            var service = new CommandService(container);

            var valid = await service.SubmitAsync(new PlaceOrder { Quantity = 3 });
            var invalid = await service.SubmitAsync(new PlaceOrder { Quantity = -1 });

            Assert.Equal(200, valid.StatusCode);
            Assert.Equal(new[] { "Quantity must be positive" }, invalid.ErrorMessages);
            Assert.Equal(new[] { "Command null" }, (await service.SubmitAsync<Order>(null)).ErrorMessages);
            Assert.Equal(new[] { 3 }, orderBook.Processed.Select(o => o.Quantity));
            var error = await Assert.ThrowsAsync<Exception>(() => service.SubmitAsync(new CancelOrder()));
            Assert.StartsWith("Exception on executing handler GenericAsyncCommandHandler`2", error.Message);
        }

        [Fact]
        public async Task Queries_GoToTheRegisteredHandlerOrFailWrapped()
        {
            Assert.Equal(7, new QueryService(container).ExecuteQuery(new CountOrders()));
            Assert.Equal(8, await new AsyncQueryService(container).ExecuteQueryAsync(new CountOrders()));

            // Both query services wrap failures in a plain Exception whose message names the
            // handler interface type.
            var error = Assert.Throws<Exception>(() => new QueryService(container).ExecuteQuery(new GetShipmentReport()));
            Assert.StartsWith("Exception on executing handler IQueryHandler`2", error.Message);
            var asyncError = await Assert.ThrowsAsync<Exception>(() => new AsyncQueryService(container).ExecuteQueryAsync(new GetShipmentReport()));
            Assert.StartsWith("Exception on executing handler IAsyncQueryHandler`2", asyncError.Message);
            Assert.Contains("ExecuteQuery(query=", LogText());
        }

        [Fact]
        public void LegacyCommandBus_HandsTheSiteTokenAndReportsFailures()
        {
            // The legacy bus reports failures as error messages in its response rather than
            // throwing, as the three submits below show.
            var bus = new CommandBusProvider(container).GetCommandBus();

            var handled = bus.Submit(new Ship { To = "Aarhus" });
            // A null command gives a message naming both the command and the handler type.
            var none = bus.Submit<Ship>(null);
            // With To left null the handler throws, and the exception message becomes the only
            // error message.
            var failed = bus.Submit(new Ship());

            // Outside a request the site token is the empty security context's, tenant "_".
            Assert.Equal(new[] { "_" }, handled.ErrorMessages);
            Assert.Equal("Command type Ship is null or failed to inilitize for Handler ShipHandler", none.ErrorMessages.Single());
            Assert.Equal(new[] { "No address" }, failed.ErrorMessages);
        }

        [Fact]
        public void LegacyQueryService_ReturnsTheResultOrItsErrorLevels()
        {
            var service = new QueryServiceProvider(container).GetQueryService();

            Assert.Equal("_", service.ExecuteQuery(new GetShipmentReport()).Tenant);

            var failed = service.ExecuteQuery(new GetShipmentReport { Fail = true });
            // The failure gives StatusCode 1, an "Exception Object" entry, then one entry per
            // exception level from outer to inner: "Report failed", then "Store timed out".
            Assert.Equal(1, failed.StatusCode);
            Assert.Equal(new[] { "Exception Object", "Exception at level1", "Exception at level2" }, failed.Errors.Errors.Select(e => e.PropertyName));
            Assert.Equal(new[] { "Report failed", "Store timed out" }, failed.Errors.Errors.Skip(1).Select(e => e.ErrorMessage));
        }

        [Fact]
        public void LoggerSetup_WritesAtTheGivenLevelAndAbove()
        {
            // This reconfigures logging under a second name with a WARN threshold, writing to
            // logRoot/Levels/Levels.log.
            Logger.Setup(logRoot, "Levels", "WARN");
            var log = log4net.LogManager.GetLogger(typeof(DispatchTests));

            log.Info("an info line");
            log.Warn("a warning line");
            new Dalsalix.AppSuite.Logger.ZALVALORLogger(new Dalsalix.AppSuite.Logger.Log()).CreateExceptionLog(GetType(), null, new Dictionary<string, object>(), new Exception("a failure"));

            var text = File.ReadAllText(Path.Combine(logRoot, "Levels", "Levels.log"));
            Assert.DoesNotContain("an info line", text);
            // Each line carries the level, the logger's full type name, a dash and the message.
            Assert.Contains("WARN Dalsalix.Zalvalor.Infrastructure.Tests.DispatchTests - a warning line", text);
            Assert.Contains("a failure", text);
        }
    }
}
