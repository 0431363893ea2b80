// Stand-in for the TouchSocket library (not served by any registry here): the client configuration
// and the console logger, with only the members this project calls.
using System;
using TouchSocket.Sockets;

namespace TouchSocket.Core
{
    public enum LogLevel
    {
        Debug,
        Info,
        Error
    }

    /// <summary>
    /// 客户端配置：远程地址、数据处理适配器、容器（日志）与插件
    /// </summary>
    public class TouchSocketConfig
    {
        internal RemoteHost RemoteIPHost { get; private set; }
        internal Func<FixedHeaderPackageAdapter> AdapterFactory { get; private set; }
        internal ContainerConfig Container { get; } = new ContainerConfig();
        internal PluginConfig Plugins { get; } = new PluginConfig();

        /// <summary>
        /// 地址形如 tcp://host:port 或 http://host[:port]
        /// </summary>
        public TouchSocketConfig SetRemoteIPHost(string address)
        {
            RemoteIPHost = RemoteHost.Parse(address);
            return this;
        }

        public TouchSocketConfig SetTcpDataHandlingAdapter(Func<FixedHeaderPackageAdapter> factory)
        {
            AdapterFactory = factory;
            return this;
        }

        public TouchSocketConfig ConfigureContainer(Action<ContainerConfig> action)
        {
            action(Container);
            return this;
        }

        public TouchSocketConfig ConfigurePlugins(Action<PluginConfig> action)
        {
            action(Plugins);
            return this;
        }
    }

    /// <summary>
    /// 容器配置，这里只承载控制台日志
    /// </summary>
    public class ContainerConfig
    {
        private LogLevel? _consoleLevel;

        public ContainerConfig AddConsoleLogger(LogLevel level = LogLevel.Info)
        {
            _consoleLevel = level;
            return this;
        }

        internal void Log(LogLevel level, string message)
        {
            if (_consoleLevel.HasValue && level >= _consoleLevel.Value)
                Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} | {level} | {message}");
        }
    }
}
