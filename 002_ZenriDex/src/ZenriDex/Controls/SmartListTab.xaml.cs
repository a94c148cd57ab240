using System.Collections.Generic;
using System.Windows.Controls;
using Calrator.Models;

namespace ZenriDex.Controls
{
    public partial class SmartListTab : UserControl
    {
        private EbayAccountContext _accountContext;
        private string _connectionString;
        private List<EbayUserAccount> _accounts;

        public SmartListTab()
        {
            InitializeComponent();
        }

        public void Initialize(EbayAccountContext accountContext, string connectionString, List<EbayUserAccount> accounts)
        {
            _accountContext = accountContext;
            _connectionString = connectionString;
            _accounts = accounts;
        }
    }
}
