namespace JALMEFEN.WebConfig.Interfaces
{
    /// <summary>
    /// Common interface for RabbitMQ connection settings.
    /// </summary>
    public interface IRabbitMQOptions
    {
        /// <summary>
        /// Host of the RabbitMQ server, with or without a scheme.
        /// </summary>
        string HostUrl { get; set; }
        /// <summary>
        /// Port of the RabbitMQ server.
        /// </summary>
        int Port { get; set; }
        /// <summary>
        /// RabbitMQ virtual host.
        /// </summary>
        string VirtualHost { get; set; }
        /// <summary>
        /// Whether the connection uses SSL.
        /// </summary>
        bool? UseSSL { get; set; }
    }
}
