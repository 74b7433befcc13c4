namespace BRIVERIA.Galteno.Signaling.Info
{
    /// <summary>
    /// A websocket ticket of the cloud: the ticket names the relay socket, the code proves it.
    /// </summary>
    public class WebSocketTicket
    {
        public WebSocketTicket(string ticket, string ticketCode)
        {
            Ticket = ticket;
            TicketCode = ticketCode;
        }

        public string Ticket { get; }

        public string TicketCode { get; }
    }
}
