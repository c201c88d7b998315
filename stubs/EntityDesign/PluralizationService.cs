// Substituto de System.Data.Entity.Design.PluralizationServices.PluralizationService (System.Data.Entity.Design),
// que o Mono não tem. Só CreateService e Pluralize, com regras do inglês: consoante + y -> ies; s, x, z, ch, sh -> +es;
// consoante + o -> +oes; senão +s ("Ocorrencia" -> "Ocorrencias", "Pedido" -> "Pedidoes").
using System.Globalization;

namespace System.Data.Entity.Design.PluralizationServices
{
    public abstract class PluralizationService
    {
        public static PluralizationService CreateService(CultureInfo culture)
        {
            if (culture == null) throw new ArgumentNullException("culture");
            if (culture.TwoLetterISOLanguageName != "en")
                throw new NotImplementedException("Pluralização só em inglês; cultura pedida: " + culture.Name);
            return new EnglishPluralizationService();
        }

        public abstract string Pluralize(string word);
    }

    internal sealed class EnglishPluralizationService : PluralizationService
    {
        /// <summary>
        /// This stub has no irregular or unchanging nouns, so 'person' gives 'persons' and 'sheep'
        /// gives 'sheeps', where the public class gives 'people' and 'sheep'.
        /// </summary>
        public override string Pluralize(string word)
        {
            if (string.IsNullOrWhiteSpace(word)) return word;
            string p = word.ToLowerInvariant();
            int n = p.Length;
            char ultima = p[n - 1], penultima = n > 1 ? p[n - 2] : 'a';
            bool maiuscula = n > 1 && word == word.ToUpperInvariant();
            string sufixo;
            if (ultima == 'y' && Consoante(penultima)) { word = word.Substring(0, n - 1); sufixo = "ies"; }
            else if (ultima == 's' || ultima == 'x' || ultima == 'z' || p.EndsWith("ch") || p.EndsWith("sh")) sufixo = "es";
            else if (ultima == 'o' && Consoante(penultima)) sufixo = "es";
            else sufixo = "s";
            return word + (maiuscula ? sufixo.ToUpperInvariant() : sufixo);
        }

        private static bool Consoante(char c)
        {
            return c >= 'a' && c <= 'z' && "aeiou".IndexOf(c) < 0;
        }
    }
}
