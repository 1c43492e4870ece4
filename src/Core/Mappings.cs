/*
 * Sets up AutoMapper's global maps: self-maps for the settings types, and two-way maps between
 * stored upload folders or printers and their API models. Password is decrypted going to the API
 * model and encrypted coming back; null or empty passwords pass through unchanged.
 */
using AutoMapper;
using dramerio.Obiwan.Settings;
using dramerio.Obiwan.UI.Models;

namespace dramerio.Obiwan.Core
{
    /// <summary>
    /// The AutoMapper maps for ClientSettings and ConfigurationModule. Items from the API get
    /// their password encrypted on the way in and decrypted on the way out.
    /// </summary>
    public static class Mappings
    {
        public static void Initialize()
        {
            // Clears the earlier static configuration so Initialize can run more than once in a
            // process, as each test load does.
            Mapper.Reset();
            Mapper.Initialize(cfg =>
            {
                cfg.CreateMap<ClientSettings, ClientSettings>();
                cfg.CreateMap<MailSettings, MailSettings>();
                cfg.CreateMap<ProxySettings, ProxySettings>();
                // Include makes a Printer mapped through its UploadContainer map use the Printer
                // map, so Name and Port are kept.
                cfg.CreateMap<UploadContainer, UploadContainer>().Include<Printer, Printer>();
                cfg.CreateMap<Printer, Printer>();

                cfg.CreateMap<UploadContainer, ConfiguredDirectory>()
                    .ForMember(d => d.Password, o => o.MapFrom(s => Crypto.Decrypt(s.Password)));
                cfg.CreateMap<ConfiguredDirectory, UploadContainer>()
                    .ForMember(d => d.Password, o => o.MapFrom(s => Crypto.Encrypt(s.Password)));
                cfg.CreateMap<Printer, ConfiguredPrinter>()
                    .ForMember(d => d.Password, o => o.MapFrom(s => Crypto.Decrypt(s.Password)));
                cfg.CreateMap<ConfiguredPrinter, Printer>()
                    .ForMember(d => d.Password, o => o.MapFrom(s => Crypto.Encrypt(s.Password)));
            });
        }
    }
}
