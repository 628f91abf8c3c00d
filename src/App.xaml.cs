using MATRIX_ENCRYPT;
using MXAPI;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;

namespace Supertitle
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Written at the head of .stf and .stg files; the readers compare the parts to know
        /// which fields follow.
        /// </summary>
        public const string versionHeader = "SUPERTITLE_V";
        public const string versionMajor = "1";
        public const string versionMinor = "2";
        public const string versionRevision = "1";

        // KEY PLACEHOLDER: the product's dongle key is its secret and is not in these sources.
        private static readonly uint[] applicationKey = { 0u, 0u, 0u, 0u };

        public delegate void AuthenticationChanged();
        public event AuthenticationChanged authenticationChanged;

        /// <summary>
        /// The output windows stay covered until a dongle authenticates.
        /// </summary>
        public bool authenticated { get; private set; } = false;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            tryAuthentication();
        }

        /// <summary>
        /// A dongle must encrypt a random challenge as MxCrypt does with the program's key.
        /// </summary>
        public void tryAuthentication()
        {
            bool result = false;
            DNGINFO[] dongles = new DNGINFO[4];
            int ports = Matrix.findDongles(dongles);
            if (ports > 0)
            {
                byte[] random = new byte[8];
                using (RNGCryptoServiceProvider generator = new RNGCryptoServiceProvider())
                {
                    generator.GetBytes(random);
                }
                uint[] challenge = { BitConverter.ToUInt32(random, 0), BitConverter.ToUInt32(random, 4) };
                uint[] expected = (uint[])challenge.Clone();
                MxCrypt.MxApp_Encrypt(expected, applicationKey);

                for (int i = 0; i < ports && i < dongles.Length && !result; i++)
                {
                    uint[] answer = (uint[])challenge.Clone();
                    result = Matrix.encryptData(dongles[i], answer) == 0 && answer.SequenceEqual(expected);
                }
            }

            if (result != authenticated)
            {
                authenticated = result;
                authenticationChanged?.Invoke();
            }
        }

        /// <summary>
        /// Makes the string dictionary of "english" or "german" the one that FindResource finds.
        /// </summary>
        public static void SelectCulture(string language)
        {
            string source = "StringResources." + Converters.getLanguageCulture(language) + ".xaml";
            Collection<ResourceDictionary> dictionaries = Current.Resources.MergedDictionaries;
            ResourceDictionary dictionary = dictionaries.FirstOrDefault(d => d.Source != null && d.Source.OriginalString.EndsWith(source));
            if (dictionary != null)
            {
                dictionaries.Remove(dictionary);
                dictionaries.Add(dictionary);
            }
        }
    }
}
