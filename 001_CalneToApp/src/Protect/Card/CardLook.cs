namespace CalneTo.App.Protect.Card;

// How a card looks.
internal enum CardLook { Ember, Plain }
