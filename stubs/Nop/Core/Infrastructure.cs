// Stands in for nopCommerce 4.60 (Nop.Core.Events, Nop.Core.Infrastructure), which no registry serves: only what the plugin and the host example call.
using System;
using System.IO;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Events;

namespace Nop.Core.Events
{
    public class EntityInsertedEvent<T> where T : BaseEntity
    {
        public EntityInsertedEvent(T entity) => Entity = entity;
        public T Entity { get; }
    }

    public class EntityUpdatedEvent<T> where T : BaseEntity
    {
        public EntityUpdatedEvent(T entity) => Entity = entity;
        public T Entity { get; }
    }

    public class EntityDeletedEvent<T> where T : BaseEntity
    {
        public EntityDeletedEvent(T entity) => Entity = entity;
        public T Entity { get; }
    }

    public interface IEventPublisher
    {
        Task PublishAsync<TEvent>(TEvent @event);
    }

    /// <summary>Calls every consumer of the event that the current scope resolves</summary>
    public class EventPublisher : IEventPublisher
    {
        private readonly IServiceProvider _serviceProvider;

        public EventPublisher(IServiceProvider serviceProvider) => _serviceProvider = serviceProvider;

        public async Task PublishAsync<TEvent>(TEvent @event)
        {
            // A consumer that throws ends the loop here and its exception reaches the caller, so
            // later consumers do not run; nopCommerce's publisher catches and logs each consumer's
            // exception and goes on to the next.
            foreach (var consumer in _serviceProvider.GetServices<IConsumer<TEvent>>())
                await consumer.HandleEventAsync(@event);
        }
    }
}

namespace Nop.Core.Infrastructure
{
    public interface INopStartup
    {
        void ConfigureServices(IServiceCollection services, IConfiguration configuration);
        void Configure(IApplicationBuilder application);
        int Order { get; }
    }

    public class NopEngine
    {
        private IServiceScope _rootScope;

        public void Initialize(IServiceProvider serviceProvider) => _rootScope = serviceProvider.CreateScope();

        /// <summary>Resolves from the current request's services, else from a scope of the root provider</summary>
        public T Resolve<T>() where T : class
        {
            var provider = new HttpContextAccessor().HttpContext?.RequestServices ?? _rootScope.ServiceProvider;
            return provider.GetService<T>();
        }
    }

    public static class EngineContext
    {
        public static NopEngine Current { get; } = new();
    }

    public interface INopFileProvider
    {
        string MapPath(string path);
        bool FileExists(string filePath);
        long FileLength(string path);
        void DeleteFile(string filePath);
        string GetFileName(string path);
        Task<byte[]> ReadAllBytesAsync(string filePath);
    }

    /// <summary>Files under the host's content root ("~/")</summary>
    public class NopFileProvider : INopFileProvider
    {
        private readonly string _root;

        public NopFileProvider(IWebHostEnvironment environment) => _root = environment.ContentRootPath;

        public string MapPath(string path) => Path.Combine(_root, path.TrimStart('~', '/').Replace('/', Path.DirectorySeparatorChar));
        public bool FileExists(string filePath) => File.Exists(filePath);
        public long FileLength(string path) => File.Exists(path) ? new FileInfo(path).Length : -1;
        public void DeleteFile(string filePath) => File.Delete(filePath);
        public string GetFileName(string path) => Path.GetFileName(path);
        public Task<byte[]> ReadAllBytesAsync(string filePath) => File.ReadAllBytesAsync(filePath);
    }
}

namespace Nop.Core.Infrastructure.Mapper
{
    public interface IOrderedMapperProfile
    {
        int Order { get; }
    }

    public static class AutoMapperConfiguration
    {
        public static IMapper Mapper { get; private set; }

        public static void Init(MapperConfiguration config) => Mapper = config.CreateMapper();
    }
}
