namespace prinevex.Pos.Core.Sync;

// Касса ставит заголовок X-Pos-Api-Version: 1 — версия контракта, с которой она работает.
