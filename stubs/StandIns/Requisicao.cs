// Substitutos (stand-ins) da API MU e do Fusion: o que uma rota recebeu e o que ela mudou no estado.
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MonitorIntegracaoFusion.Stubs
{
    public class Requisicao
    {
        private readonly Func<string, string> _parametro;

        public Requisicao(Func<string, string> parametro, JToken corpo)
        {
            _parametro = parametro;
            Corpo = corpo;
        }

        public JToken Corpo { get; }
        public List<string> Mudancas { get; } = new List<string>();

        public string Texto(string nome) => _parametro(nome);

        public int? Inteiro(string nome) => int.TryParse(Texto(nome), out var valor) ? valor : (int?)null;

        public T Ler<T>() => Corpo == null ? default : Corpo.ToObject<T>(JsonSerializer.Create(new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }));

        public void Mudou(string descricao) => Mudancas.Add(descricao);

        public static string ParametroDaQuery(IQueryCollection query, string nome) => query[nome].FirstOrDefault();
    }
}
