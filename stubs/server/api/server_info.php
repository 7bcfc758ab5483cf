{
  "status": "Online",
  "players": 42,
  "top_players": [
    { "name": "AlphaKing", "class_name": "Knight / Lord", "level": 99, "reborn": 12, "online": true },
    { "name": "", "class_name": "Mage / Saint", "level": 99, "reborn": 9, "online": true },
    { "name": "ShadowDragon", "class_name": "Archer / Hawk", "level": 99, "reborn": 10, "online": false },
    { "name": " Valkyrie ", "class_name": "Mage / Saint", "level": 98, "reborn": 3, "online": true },
    { "name": "<Cp>Asura", "class_name": "Shaman / Reaper", "level": 97, "reborn": 5, "online": false },
    { "name": "Warlord", "class_name": "Knight / Commander", "level": 95, "reborn": 0, "online": true },
    { "name": "Sixth", "class_name": "Archer / Ranger", "level": 90, "reborn": 1, "online": false }
  ]
}
