/*
 * Keeps the rule engine's card containers and sparse grid runtimes inside a shared StateV2 and
 * answers location queries over them. Setup comes from component descriptions.
 * InitializeContainersFromDorrovanComponents replaces everything, and
 * AddContainerFromDorrovanComponent appends one entry. Deck components are filled with cards taken
 * from the controller adapter's deck information. Most reads and writes are delegated to
 * stateupdater.CardLocationHelper and are addressed either by a four-part ContainerAddress or by a
 * CardLocation that also carries a card index. Each successful write, rebuild or append calls the
 * onMutation callback, so dependants can refresh anything keyed by container or grid index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using lanrovel.plugins.interfaces;
using lanrovel.plugins.models;
using stateupdater = lanrovel.plugins.stateupdater;

namespace lanrovel.games.WorkshopRuleEngine;

internal sealed class CardLocationManagerV2 : ICardLocationManagerV2
{
  private readonly StateV2 _stateV2;
  private readonly IRuleEngineUpdates _gameController_adapter;
  private readonly stateupdater.LoggerDelegate _loggerDelegate;
  /// <summary>
  /// Runs after successful changes to containers, cards or grid runtimes, and is not run when a
  /// write reports failure.
  /// </summary>
  private readonly Action _onMutation;

  /// <summary>
  /// The StateV2 is held by reference, so changes made here are seen by every other holder of the
  /// same object. Only LogMessage is kept from outer.
  /// </summary>
  public CardLocationManagerV2(StateV2 stateV2, RuleEngineImpl outer, IRuleEngineUpdates gameController_adapter, Action? onMutation = null)
  {
    _stateV2 = stateV2;
    _gameController_adapter = gameController_adapter;
    _loggerDelegate = outer.LogMessage;
    // A null callback is replaced with a no-op, so every mutating path can call _onMutation
    // without a null check.
    _onMutation = onMutation ?? (() => { });
  }

  /// <summary>
  /// Matches all four address parts; among duplicate addresses the container is chosen as the pile
  /// lookup chooses it, so reads here and writes through UpdateContainerCards meet the same
  /// container. The logger parameter is not used here.
  /// </summary>
  private static ContainerDto? CoreFindContainerByAddress(List<ContainerDto> containers, ContainerAddress address, stateupdater.LoggerDelegate logger)
  {
    // The address's SiteIndex is passed as the location's ContainerIndex, and no card index is set
    // here.
    return stateupdater.CardLocationHelper.CoreFindContainerByLocation(containers, new CardLocation
    {
      ComponentType = address.ComponentType,
      ContainerIndex = address.SiteIndex,
      GroupIndex = address.GroupIndex,
      SequenceIndex = address.SequenceIndex
    });
  }

  public ContainerDto? FindContainerByAddress(ContainerAddress address)
  {
    return CoreFindContainerByAddress(_stateV2.Containers, address, _loggerDelegate);
  }

  public bool UpdateContainerCards(ContainerAddress address, List<Card> cards)
  {
    // Replaces the container's whole card list, and the callback fires only when the helper
    // returns true.
    var result = stateupdater.CardLocationHelper.CoreUpdateContainerCards(_stateV2.Containers, address, cards, _loggerDelegate);
    if (result)
      _onMutation();
    return result;
  }

  public void InitializeContainersFromDorrovanComponents(List<DorrovanComponentInfo> dorrovanComponents)
  {
    _loggerDelegate(this, $"[DEBUG] [V2] InitializeContainersFromDorrovanComponents called with {dorrovanComponents.Count} DORROVAN components", (byte)stateupdater.LogLevel.Debug, "InitializeContainersFromDorrovanComponents");

    // Both lists are built completely before the state is touched. If ReadGridDescriptor throws on
    // a bad descriptor blob, the method exits with the existing containers and grids still in
    // place.
    var containers = new List<ContainerDto>();
    // Panel grids populate the sparse grid bucket; this path builds the
    // grid runtimes as well as the containers.
    var newGridRuntimes = new List<GridRuntime>();

    foreach (var dorrovanComponent in dorrovanComponents)
    {
      // A GridDescriptor yields only a grid runtime and never a container. One with a missing or
      // unparsable gridGuid is dropped with a warning and produces nothing.
      if (dorrovanComponent.ComponentType == "GridDescriptor")
      {
        var props = dorrovanComponent.Properties ?? new Dictionary<string, string>();
        if (!props.TryGetValue("gridGuid", out var gridGuidStr) || !Guid.TryParse(gridGuidStr, out var gridGuid))
        {
          _loggerDelegate(this, $"[V2] GridDescriptor {dorrovanComponent.ComponentId}: missing/invalid gridGuid — skipping", (byte)stateupdater.LogLevel.Warning, nameof(InitializeContainersFromDorrovanComponents));
          continue;
        }
        var gridDescriptor = ReadGridDescriptor(props, gridGuid);
        newGridRuntimes.Add(new GridRuntime(gridGuid, gridDescriptor));
        _loggerDelegate(this, $"[V2] Registered sparse GridRuntime: gridGuid={gridGuid} rows={gridDescriptor.Rows} cols={gridDescriptor.Cols} origin=({gridDescriptor.Origin.X},{gridDescriptor.Origin.Y}) cellSize={gridDescriptor.CellSize}", (byte)stateupdater.LogLevel.Info, nameof(InitializeContainersFromDorrovanComponents));
        continue;
      }

      // Only deck component types receive cards, so every other container starts with an empty
      // list.
      var cards = CollectCardsFromDorrovanComponent(dorrovanComponent);

      var container = new ContainerDto(
        dorrovanComponent.ComponentId,
        dorrovanComponent.ComponentType,
        dorrovanComponent.ComponentSubType,
        dorrovanComponent.Address,
        cards,
        dorrovanComponent.Properties);

      containers.Add(container);

      _loggerDelegate(this, $"[DEBUG] [V2] Created container: {container.ContainerId} (Type={container.ContainerType}, SubType={container.ContainerSubType}) at 4-number address {container.Address} with {cards.Count} cards", (byte)stateupdater.LogLevel.Debug, "InitializeContainersFromDorrovanComponents");
    }

    _loggerDelegate(this, $"[DEBUG] [V2] About to update gameStateV2 with {containers.Count} containers", (byte)stateupdater.LogLevel.Debug, "InitializeContainersFromDorrovanComponents");

    // The existing lists are cleared and refilled rather than replaced, so code holding references
    // to _stateV2.Containers or GridRuntimes sees the new contents.
    _stateV2.Containers.Clear();
    foreach (var container in containers)
    {
      _stateV2.Containers.Add(container);
    }
    (_stateV2.GridRuntimes ??= new List<GridRuntime>()).Clear();
    foreach (var gridRuntime in newGridRuntimes)
    {
      _stateV2.GridRuntimes.Add(gridRuntime);
    }

    // Notify engines so they can (re)bake index-keyed caches — the rebuild
    // may have produced different Containers/Grids.
    _onMutation();

    _loggerDelegate(this, $"[V2 FIX] InitializeContainersFromDorrovanComponents: Updated {containers.Count} containers + {newGridRuntimes.Count} grid runtimes IN-PLACE", (byte)stateupdater.LogLevel.Debug, "InitializeContainersFromDorrovanComponents");
    _loggerDelegate(this, $"[DEBUG] [V2] After updating gameStateV2: outer.gameStateV2.Containers.Count = {_stateV2.Containers.Count}", (byte)stateupdater.LogLevel.Debug, "InitializeContainersFromDorrovanComponents");
    _loggerDelegate(this, $"[V2] Initialized {containers.Count} containers + {newGridRuntimes.Count} grid runtimes from DORROVAN components", (byte)stateupdater.LogLevel.Info, "InitializeContainersFromDorrovanComponents");
  }

  /// <summary>
  /// Live append: construct and add one container from a DORROVAN component
  /// without clear-and-rebuild. A GridDescriptor appends a sparse grid
  /// runtime instead; returns false only when its gridGuid is missing or
  /// invalid.
  /// </summary>
  public bool AddContainerFromDorrovanComponent(DorrovanComponentInfo dorrovanComponent)
  {
    // Nothing existing is cleared or checked here. Appending a component whose address is already
    // used adds a second container at that address, and lookups then pick one of them the way the
    // pile lookup does.
    if (dorrovanComponent.ComponentType == "GridDescriptor")
    {
      var props = dorrovanComponent.Properties ?? new Dictionary<string, string>();
      if (!props.TryGetValue("gridGuid", out var gridGuidStr) || !Guid.TryParse(gridGuidStr, out var gridGuid))
      {
        _loggerDelegate(this, $"[V2] AddContainer: GridDescriptor {dorrovanComponent.ComponentId}: missing/invalid gridGuid — skipping", (byte)stateupdater.LogLevel.Warning, nameof(AddContainerFromDorrovanComponent));
        return false;
      }
      // A bad descriptor blob throws here, before the grid list or the callback is touched.
      var gridDescriptor = ReadGridDescriptor(props, gridGuid);
      (_stateV2.GridRuntimes ??= new List<GridRuntime>()).Add(new GridRuntime(gridGuid, gridDescriptor));
      _onMutation();
      _loggerDelegate(this, $"[V2] AddContainer: appended sparse GridRuntime gridGuid={gridGuid} (live, no rebuild)", (byte)stateupdater.LogLevel.Info, nameof(AddContainerFromDorrovanComponent));
      return true;
    }

    var cards = CollectCardsFromDorrovanComponent(dorrovanComponent);
    var container = new ContainerDto(
      dorrovanComponent.ComponentId,
      dorrovanComponent.ComponentType,
      dorrovanComponent.ComponentSubType,
      dorrovanComponent.Address,
      cards,
      dorrovanComponent.Properties);

    // The container is appended at the end, so existing containers keep their list positions.
    _stateV2.Containers.Add(container);
    _onMutation();

    _loggerDelegate(this, $"[V2] AddContainer: appended {container.ContainerId} (Type={container.ContainerType}, SubType={container.ContainerSubType}) at {container.Address} with {cards.Count} cards (live, no rebuild). Containers now: {_stateV2.Containers.Count}", (byte)stateupdater.LogLevel.Info, nameof(AddContainerFromDorrovanComponent));
    return true;
  }

  /// <summary>
  /// Parse a GridDescriptor's authoring properties into a runtime
  /// <see cref="GridDescriptor"/>. Prefers a serialized `descriptor` blob;
  /// falls back to the raw properties (positions in mm).
  /// </summary>
  private static GridDescriptor ReadGridDescriptor(Dictionary<string, string> props, Guid gridGuid)
  {
    // When a descriptor blob is present it is used as a whole and the other properties are
    // ignored. The descriptor's GridGuid then comes from the blob, while the runtime is still
    // keyed by the gridGuid property.
    if (props.TryGetValue("descriptor", out var blob))
    {
      // IncludeFields lets public fields as well as properties be read. A blob that deserializes
      // to null, such as the JSON literal null, throws InvalidOperationException, and malformed
      // JSON throws from the serializer itself.
      return System.Text.Json.JsonSerializer.Deserialize<GridDescriptor>(blob, new System.Text.Json.JsonSerializerOptions
      {
        IncludeFields = true
      }) ?? throw new InvalidOperationException("Invalid grid descriptor");
    }
    // Example of the fallback: rows "3", cols "x", no xMm and no gridShape give Rows 3, Cols 0,
    // Origin (0,0), CellSize 32 and CellGroupIndex 12.
    return new GridDescriptor
    {
      GridGuid = gridGuid,
      Rows = TryGetInt(props, "rows", 0),
      Cols = TryGetInt(props, "cols", 0),
      Origin = new GridVec2(TryGetFloat(props, "xMm", 0f), TryGetFloat(props, "yMm", 0f)),
      CellSize = TryGetFloat(props, "cellSize", 32f),
      PreInstantiateAll = false,
      CellGroupIndex = props.GetValueOrDefault("gridShape") == "hex" ? 13 : 12,
    };
  }

  /// <summary>
  /// Missing keys and unparsable text both yield the fallback, so bad authoring input does not
  /// throw here.
  /// </summary>
  private static int TryGetInt(Dictionary<string, string> props, string key, int fallback)
    => props != null && props.TryGetValue(key, out var s) && int.TryParse(s, out var v) ? v : fallback;

  /// <summary>
  /// Parsing uses the invariant culture with NumberStyles.Float, so "12.5" reads as 12.5 on any
  /// locale, while "12,5" fails and returns the fallback.
  /// </summary>
  private static float TryGetFloat(Dictionary<string, string> props, string key, float fallback)
    => props != null && props.TryGetValue(key, out var s) && float.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : fallback;

  private List<Card> CollectCardsFromDorrovanComponent(DorrovanComponentInfo dorrovanComponent)
  {
    var cards = new List<Card>();

    // Only these two component types collect cards, and any other type gets the empty list.
    if (dorrovanComponent.ComponentType == "DeckOfCards" || dorrovanComponent.ComponentType == "DeckOfCustomCards")
    {
      _loggerDelegate(this, $"[DEBUG] [V2] Collecting cards from deck component: {dorrovanComponent.ComponentId}", (byte)stateupdater.LogLevel.Debug, nameof(CollectCardsFromDorrovanComponent));

      var decks = _gameController_adapter.GetDecksInformation();
      _loggerDelegate(this, $"[DEBUG] [V2] GetDecksInformation returned {decks.Count} decks:", (byte)stateupdater.LogLevel.Debug, nameof(CollectCardsFromDorrovanComponent));

      for (int i = 0; i < decks.Count; i++)
      {
        var d = decks[i];
        _loggerDelegate(this, $"[DEBUG] [V2] Deck {i}: Name='{d.DeckName}', GUID='{d.DeckGuid}', Cards={d.Cards.Count}", (byte)stateupdater.LogLevel.Debug, nameof(CollectCardsFromDorrovanComponent));
      }

      _loggerDelegate(this, $"[DEBUG] [V2] Looking for ComponentId: '{dorrovanComponent.ComponentId}'", (byte)stateupdater.LogLevel.Debug, nameof(CollectCardsFromDorrovanComponent));

      foreach (var deck in decks)
      {
        // The deck whose DeckGuid equals the component id supplies the cards. The loop stops at
        // the first match, so a later deck with the same GUID is never read.
        if (deck.DeckGuid == dorrovanComponent.ComponentId)
        {
          foreach (var cardInfo in deck.Cards)
          {
            // Each card starts face down and movable, and OtherAttributes is taken from the deck
            // info as it is.
            var card = new Card
            {
              IsFaceUp = false,
              IsMovable = true,
              CardGuid = cardInfo.CardGuid,
              DisplayName = cardInfo.DisplayName,
              OtherAttributes = cardInfo.OtherAttributes,
            };
            cards.Add(card);
          }
          _loggerDelegate(this, $"[DEBUG] [V2] Collected {cards.Count} cards from deck {deck.DeckName} (GUID: {deck.DeckGuid})", (byte)stateupdater.LogLevel.Debug, nameof(CollectCardsFromDorrovanComponent));
          break;
        }
      }

      // This warning covers both cases: no deck matched, or the matching deck had no cards.
      if (cards.Count == 0)
      {
        _loggerDelegate(this, $"[WARNING] [V2] No cards found for deck component {dorrovanComponent.ComponentId}", (byte)stateupdater.LogLevel.Warning, nameof(CollectCardsFromDorrovanComponent));
      }
    }

    return cards;
  }

  /// <summary>
  /// Builds a location with component type fixed at 1 and card index -1, then reads through GetPile
  /// rather than through the four-part address lookup used by the other overload.
  /// </summary>
  List<Card> ICardLocationManagerV2.GetPileByAddress(int sourceContainerIndex, int sourceGroupIndex, int sourceSequenceIndex)
  {
    var location = new CardLocation
    {
      ComponentType = 1,
      ContainerIndex = sourceContainerIndex,
      GroupIndex = sourceGroupIndex,
      SequenceIndex = sourceSequenceIndex,
      CardIndex = -1
    };

    return ((ICardLocationManagerV2)this).GetPile(location);
  }

  List<Card> ICardLocationManagerV2.GetPileByAddress(ContainerAddress address)
  {

    _loggerDelegate(this, $"[V2] GetPileByAddress: Called for 4-number address {address}", (byte)stateupdater.LogLevel.Debug, "GetPileByAddress");

    var container = FindContainerByAddress(address);
    if (container != null)
    {
      _loggerDelegate(this, $"[V2] GetPileByAddress: Returning {container.Cards.Count} cards from container {container.ContainerId}", (byte)stateupdater.LogLevel.Debug, "GetPileByAddress");
      // ToList returns a copy, so callers that add or remove cards do not change the container.
      // Writes must go through UpdateContainerCards.
      return container.Cards.ToList();
    }
    else
    {
      _loggerDelegate(this, $"[V2] GetPileByAddress: Container not found at address {address}, returning empty list", (byte)stateupdater.LogLevel.Warning, "GetPileByAddress");
      return new List<Card>();
    }
  }

  List<Card> ICardLocationManagerV2.GetPile(CardLocation location)
  {
    return stateupdater.CardLocationHelper.CoreGetPile(_stateV2.Containers, location, _loggerDelegate);
  }

  public (Card card, bool success) GetCard(CardLocation location)
  {
    var pile = ((ICardLocationManagerV2)this).GetPile(location);
    // An index outside the pile, such as -1 or any index on an empty pile, returns a blank Card
    // with success false. For example, a pile of 3 accepts only indices 0 to 2.
    if (location.CardIndex < 0 || location.CardIndex >= pile.Count)
      return (new Card(), false);

    return (pile[location.CardIndex], true);
  }

  public (Card card, bool success, int topIndex) GetTopCardFromPile(CardLocation location)
  {
    var pile = ((ICardLocationManagerV2)this).GetPile(location);
    // topIndex is computed before the empty check, so an empty pile reports -1 along with success
    // false. A pile of 4 returns its last card and index 3.
    var topIndex = pile.Count - 1;

    if (pile.Count <= 0)
      return (new Card(), false, topIndex);

    return (pile[^1], true, topIndex);
  }

  bool ICardLocationManagerV2.RuleEngine_Internal_MoveCards(List<Card> cardsToMove, CardLocation source, CardLocation dest)
  {
    // The helper receives the whole state rather than only the container list, and the callback
    // fires only if it returns true.
    var result = stateupdater.CardLocationHelper.CoreMoveCards(_stateV2, cardsToMove, source, dest, _loggerDelegate);
    if (result)
      _onMutation();
    return result;
  }

  bool ICardLocationManagerV2.RuleEngine_Internal_MutateCard(Card before, Card after, CardLocation location)
  {
    var pile = stateupdater.CardLocationHelper.CoreGetPile(_stateV2.Containers, location, _loggerDelegate);
    // The card is found by CardGuid alone, and the first match is used. The replacement is written
    // at that position in the list CoreGetPile returned.
    var index = pile.FindIndex(c => c.CardGuid == before.CardGuid);

    if (index < 0)
    {
      // Unlike the other log calls, this one passes null as the sender.
      _loggerDelegate?.Invoke(null, "[V2] RuleEngine_Internal_MutateCard: ERROR - Card not found in pile", (byte)stateupdater.LogLevel.Error, "RuleEngine_Internal_MutateCard");
      return false;
    }

    pile[index] = after;
    _onMutation();
    return true;
  }

  public void PerformCardStateSanityCheckAfterInitialize()
  {
    // The same location, with component type 5 and card index -1, is passed as both source and
    // destination along with an empty card list.
    var lastOp = new CardLocation
    {
      ComponentType = 5,
      ContainerIndex = 0,
      GroupIndex = 0,
      SequenceIndex = 0,
      CardIndex = -1
    };

    stateupdater.CardLocationHelper.CorePerformCardStateSanityCheck(_stateV2.Containers, lastOp, lastOp, new List<Card>(), _loggerDelegate);
  }

  public bool IsValidLocation(CardLocation location)
  {
    return stateupdater.CardLocationHelper.CoreIsValidLocation(_stateV2.Containers, location, _loggerDelegate);
  }

  public bool IsSameLocation(CardLocation a, CardLocation b)
  {
    return stateupdater.CardLocationHelper.CoreIsSameLocation(a, b);
  }

  public int GetCardCount(CardLocation location)
  {
    return ((ICardLocationManagerV2)this).GetPile(location).Count;
  }

  public bool IsEmpty(CardLocation location)
  {
    return GetCardCount(location) == 0;
  }

  /// <summary>
  /// Counts containers, not cards, at the given site and group, ignoring component type and
  /// sequence. The parameters come group first, the reverse of GetSequenceCount, which counts the
  /// same containers.
  /// </summary>
  public int GetGroupPileCount(int groupIndex, int containerIndex)
  {
    return _stateV2.Containers.Count(c =>
      c.Address.SiteIndex == containerIndex &&
      c.Address.GroupIndex == groupIndex);
  }

  /// <summary>
  /// Returns 0 both when no container matches the three-part address and when its card list is
  /// null.
  /// </summary>
  public int GetCountCards(int seqId, int groupIndex, int containerIndex = 0)
  {
    var address = new ContainerAddress(containerIndex, groupIndex, seqId);
    var container = FindContainerByAddress(address);
    return container?.Cards?.Count ?? 0;
  }

  public bool IsCardFaceUp(Card card)
  {
    return card.IsFaceUp;
  }

  public void AddCardsToContainer(ContainerAddress address, List<Card> cardsToAdd)
  {
    var container = FindContainerByAddress(address);
    if (container != null)
    {
      // The existing list is copied, the new cards are appended after it, and the whole list is
      // written back, so the added cards end up on top, where GetTopCardFromPile reads. A missing
      // container only logs an error.
      var newCards = (container.Cards ?? new List<Card>()).ToList();
      newCards.AddRange(cardsToAdd);
      UpdateContainerCards(address, newCards);
      _loggerDelegate(this, $"[V2] Added {cardsToAdd.Count} cards to container at 4-number address {address}", (byte)stateupdater.LogLevel.Debug, nameof(AddCardsToContainer));
    }
    else
    {
      _loggerDelegate(this, $"[V2] ERROR: Container not found at 4-number address {address}", (byte)stateupdater.LogLevel.Error, nameof(AddCardsToContainer));
    }
  }

  public void ClearContainer(ContainerAddress address)
  {
    // Writes an empty list through UpdateContainerCards, so the mutation callback fires as it does
    // for any other successful write.
    UpdateContainerCards(address, new List<Card>());
  }

  public List<ContainerDto> GetContainersByGroup(int siteIndex, int groupIndex)
  {
    // Returns a new list, but the container objects in it are the ones held in state.
    return _stateV2.Containers
      .Where(c => c.Address.SiteIndex == siteIndex && c.Address.GroupIndex == groupIndex)
      .ToList();
  }

  public void UpdateAllCardStates()
  {
    if (_stateV2.Containers == null) return;

    var count = _stateV2.Containers.Count;
    // Each container goes through ProcessCardStatesV2 with a callback that does nothing to the
    // card.
    for (int i = 0; i < count; i++)
    {
      var container = _stateV2.Containers[i];
      ProcessCardStatesV2(container, (card, location) => { });
    }
  }

  /// <summary>
  /// Snapshots each card's fields, lets updateFunction act on the card, and compares the result
  /// against the snapshot. Each changed card is reported to the adapter with its location, and if
  /// any card changed, the rebuilt list is written back once through UpdateContainerCards.
  /// </summary>
  private void ProcessCardStatesV2(ContainerDto container, Action<Card, CardLocation> updateFunction)
  {
    var newCards = new List<Card>();
    var changed = false;

    if (container.Cards != null)
    {
      for (int cardIndex = 0; cardIndex < container.Cards.Count; cardIndex++)
      {
        var card = container.Cards[cardIndex];

        // A field-by-field copy is taken before the update so that changes made to card can be
        // detected afterwards.
        var originalCard = new Card
        {
          IsFaceUp = card.IsFaceUp,
          IsMovable = card.IsMovable,
          CardGuid = card.CardGuid,
          DisplayName = card.DisplayName,
          OtherAttributes = card.OtherAttributes
        };

        var location = new CardLocation
        {
          ComponentType = container.Address.ComponentType,
          ContainerIndex = container.Address.SiteIndex,
          GroupIndex = container.Address.GroupIndex,
          SequenceIndex = container.Address.SequenceIndex,
          CardIndex = cardIndex
        };

        updateFunction(card, location);

        newCards.Add(card);

        if (!CardEquals(card, originalCard))
        {
          changed = true;
          _gameController_adapter.UpdateCardState(card, location);
        }
      }

      if (changed)
      {
        UpdateContainerCards(container.Address, newCards);
      }
    }
  }

  private bool CardEquals(Card a, Card b)
  {
    // Compares the same five fields that ProcessCardStatesV2 snapshots, with OtherAttributes
    // compared using ==.
    return a.IsFaceUp == b.IsFaceUp &&
           a.IsMovable == b.IsMovable &&
           a.CardGuid == b.CardGuid &&
           a.DisplayName == b.DisplayName &&
           a.OtherAttributes == b.OtherAttributes;
  }

  public int GetContainerCount()
  {
    return _stateV2.Containers.Count;
  }

  public int GetGroupCount(int containerIndex)
  {
    // Counts distinct group indices at a site. For example, containers in groups 0, 0 and 2 give
    // 2.
    return _stateV2.Containers
      .Where(c => c.Address.SiteIndex == containerIndex)
      .Select(c => c.Address.GroupIndex)
      .Distinct()
      .Count();
  }

  public int GetSequenceCount(int containerIndex, int groupIndex)
  {
    return _stateV2.Containers.Count(c =>
      c.Address.SiteIndex == containerIndex &&
      c.Address.GroupIndex == groupIndex);
  }

}
