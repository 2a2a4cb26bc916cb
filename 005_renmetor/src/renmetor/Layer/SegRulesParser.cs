/*
 * Builds the table of semantic-segmentation rules from an embedded text table and caches it. Each
 * row holds an id, an RGB triple, a hex code and tab-separated Chinese and English names. GetRules
 * turns each row into a SegRule with the id, a Color from the triple and every name as a lowercase
 * keyword. The first call parses and stores the list, and every later call returns that same list
 * instance, so a change one caller makes to it is seen by all callers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace RenmeTor.Layer
{
    /// <summary>
    /// 语义分割规则解析器
    /// </summary>
    public static class SegRulesParser
    {
        /// <summary>
        /// Null until the first GetRules call; after that it holds the parsed list for the rest of
        /// the process.
        /// </summary>
        private static List<SegRule> _cachedRules = null;

        /// <summary>
        /// 获取规则表
        /// </summary>
        public static List<SegRule> GetRules()
        {
            // Once built, the list is never rebuilt, even if it ended up empty.
            if (_cachedRules != null) return _cachedRules;

            // The list is assigned before parsing, so rows are added straight into the cached
            // instance.
            _cachedRules = new List<SegRule>();

            // Rule text based on ADE20K Semantic Segmentation
            string rulesText = @"
1	(120, 120, 120)	#787878		墙	wall
2	(180, 120, 120)	#B47878		建筑；大厦	building; edifice
3	(6, 230, 230)	#06E6E6		天空	sky
4	(80, 50, 50)	#503232		地板；地面	floor; flooring
5	(4, 200, 3)	#04C803		树	tree
6	(120, 120, 80)	#787850		天花板	ceiling
7	(140, 140, 140)	#8C8C8C		道路；路线	road; route
8	(204, 5, 255)	#CC05FF		床	bed
9	(230, 230, 230)	#E6E6E6		窗玻璃；窗户	windowpane; window
10	(4, 250, 7)	#04FA07		草	grass
11	(224, 5, 255)	#E005FF		橱柜	cabinet
12	(235, 255, 7)	#EBFF07		人行道	sidewalk; pavement
13	(150, 5, 61)	#96053D		人；个体；某人；凡人；灵魂	person; individual; someone; somebody; mortal; soul
14	(120, 120, 70)	#787846		地球；土地	earth; ground
15	(8, 255, 51)	#08FF33		门；双开门	door; double door
16	(255, 6, 82)	#FF0652		桌子	table
17	(143, 255, 140)	#8FFF8C		山；峰	mountain; mount
18	(204, 255, 4)	#CCFF04		植物；植被；植物界	plant; flora; plant life
19	(255, 51, 7)	#FF3307		窗帘；帘子；帷幕	curtain; drape; drapery; mantle; pall
20	(204, 70, 3)	#CC4603		椅子	chair
21	(0, 102, 200)	#0066C8		汽车；机器；轿车	car; auto; automobile; machine; motorcar
22	(61, 230, 250)	#3DE6FA		水	water
23	(255, 6, 51)	#FF0633		绘画；图片	painting; picture
24	(11, 102, 255)	#0B66FF		沙发；长沙发；躺椅	sofa; couch; lounge
25	(255, 7, 71)	#FF0747		书架	shelf
26	(255, 9, 224)	#FF09E0		房子	house
27	(9, 7, 230)	#0907E6		海	sea
28	(220, 220, 220)	#DCDCDC		镜子	mirror
29	(255, 9, 92)	#FF095C		地毯	rug; carpet; carpeting
30	(112, 9, 255)	#7009FF		田野	field
31	(8, 255, 214)	#08FFD6		扶手椅	armchair
32	(7, 255, 224)	#07FFE0		座位	seat
33	(255, 184, 6)	#FFB806		栅栏；围栏	fence; fencing
34	(10, 255, 71)	#0AFF47		书桌	desk
35	(255, 41, 10)	#FF290A		岩石；石头	rock; stone
36	(7, 255, 255)	#07FFFF		衣柜；壁橱；储藏柜	wardrobe; closet; press
37	(224, 255, 8)	#E0FF08		台灯	lamp
38	(102, 8, 255)	#6608FF		浴缸；沐浴缸；浴盆	bathtub; bathing tub; bath; tub
39	(255, 61, 6)	#FF3D06		栏杆；扶手	railing; rail
40	(255, 194, 7)	#FFC207		靠垫	cushion
41	(255, 122, 8)	#FF7A08		基座；底座；支架	base; pedestal; stand
42	(0, 255, 20)	#00FF14		盒子	box
43	(255, 8, 41)	#FF0829		柱子；支柱	column; pillar
44	(255, 5, 153)	#FF0599		招牌；标志	signboard; sign
45	(6, 51, 255)	#0633FF		抽屉柜；抽屉；梳妆台；梳妆柜	chest of drawers; chest; bureau; dresser
46	(235, 12, 255)	#EB0CFF		柜台	counter
47	(160, 150, 20)	#A09614		沙滩；沙子	sand
48	(0, 163, 255)	#00A3FF		水槽	sink
49	(140, 140, 140)	#8C8C8C		摩天大楼	skyscraper
50	(0250, 10, 15)	#FA0A0F		壁炉；炉床；明火炉	fireplace; hearth; open fireplace
51	(20, 255, 0)	#14FF00		冰箱；冰柜	refrigerator; icebox
52	(31, 255, 0)	#1FFF00		看台；有盖看台	grandstand; covered stand
53	(255, 31, 0)	#FF1F00		小路	path
54	(255, 224, 0)	#FFE000		楼梯；台阶	stairs; steps
55	(153, 255, 0)	#99FF00		跑道	runway
56	(0, 0, 255)	#0000FF		展示柜；橱窗；展示架	case; display case; showcase; vitrine
57	(255, 71, 0)	#FF4700		台球桌；斯诺克桌	pool table; billiard table; snooker table
58	(0, 235, 255)	#00EBFF		枕头	pillow
59	(0, 173, 255)	#00ADFF		纱门；纱窗	screen door; screen
60	(31, 0, 255)	#1F00FF		楼梯；楼梯	stairway; staircase
61	(11, 200, 200)	#0BC8C8		河流	river
62	(255 ,82, 0)	#FF5200		桥	bridge; span
63	(0, 255, 245)	#00FFF5		书架	bookcase
64	(0, 61, 255)	#003DFF		百叶窗；屏风	blind; screen
65	(0, 255, 112)	#00FF70		咖啡桌；鸡尾酒桌	coffee table; cocktail table
66	(0, 255, 133)	#00FF85		厕所；茅房；坑位；便池；小便池；马桶	toilet; can; commode; crapper; pot; potty; stool; throne
67	(255, 0, 0)	#FF0000		花	flower
68	(255, 163, 0)	#FFA300		书	book
69	(255, 102, 0)	#FF6600		山丘	hill
70	(194, 255, 0)	#C2FF00		长凳	bench
71	(0, 143, 255)	#008FFF		台面	countertop
72	(51, 255, 0)	#33FF00		炉灶；厨房炉灶；烹饪炉灶	stove; kitchen stove; range; kitchen range; cooking stove
73	(0, 82, 255)	#0052FF		棕榈树	palm; palm tree
74	(0, 255, 41)	#00FF29		厨房中间的工作台	kitchen island
75	(0, 255, 173)	#00FFAD		计算机；计算设备；数据处理器；电子计算机；信息处理系统	computer; computing machine; computing device; data processor; electronic computer; information processing system
76	(10, 0, 255)	#0A00FF		转椅	swivel chair
77	(173, 255, 0)	#ADFF00		船	boat
78	(0, 255, 153)	#00FF99		闩	bar
79	(255, 92, 0)	#FF5C00		街机	arcade machine
80	(255, 0, 255)	#FF00FF		简陋的小屋；小屋；小笼棚；简陋的棚屋	hovel; hut; hutch; shack; shanty
81	(255, 0, 245)	#FF00F5		公共汽车；汽车客车；长途大巴；旅游大巴；双层巴士；公共小巴；摩托巴士；豪华大巴；公共汽车；载客车辆	bus; autobus; coach; charabanc; double-decker; jitney; motorbus; motorcoach; omnibus; passenger vehicle
82	(255, 0, 102)	#FF0066		毛巾	towel
83	(255, 173, 0)	#FFAD00		灯；光源	light; light source
84	(255, 0, 20)	#FF0014		卡车；货车	truck; motortruck
85	(255, 184, 184)	#FFB8B8		塔	tower
86	(0, 31, 255)	#001FFF		枝形吊灯；吊灯	chandelier; pendant; pendent
87	(0, 255, 61)	#00FF3D		遮阳篷；阳光遮盖物；遮阳百叶窗	awning; sunshade; sunblind
88	(0, 71, 255)	#0047FF		路灯；街灯	streetlight; street lamp
89	(255, 0, 204)	#FF00CC		展台；小隔间；小亭子；货摊	booth; cubicle; stall; kiosk
90	(0, 255, 194)	#00FFC2		电视接收器；电视；电视机	television receiver; television; television set; tv; tv set; idiot box; boob tube; telly; goggle box
91	(0, 255, 82)	#00FF52		飞机；航空器；飞行器	airplane; aeroplane; plane
92	(0, 10, 255)	#000AFF		泥地赛道	dirt track
93	(0, 112, 255)	#0070FF		服装；穿着的服装；服饰	apparel; wearing apparel; dress; clothes
94	(51, 0, 255)	#3300FF		柱子	pole
95	(0, 194, 255)	#00C2FF		土地；地面；土壤	land; ground; soil
96	(0, 122, 255)	#007AFF		楼梯扶手；栏杆；栏杆；扶手	bannister; banister; balustrade; balusters; handrail
97	(0, 255, 163)	#00FFA3		自动扶梯	escalator; moving staircase; moving stairway
98	(255, 153, 0)	#FF9900		脚凳；小凳子；蒲团；抱枕	ottoman; pouf; pouffe; puff; hassock
99	(0, 255, 10)	#00FF0A		瓶子	bottle
100	(255, 112, 0)	#FF7000		自助餐柜台；柜台；餐具柜	buffet; counter; sideboard
101	(143, 255, 0)	#8FFF00		海报；张贴；广告牌；通知；账单；卡片	poster; posting; placard; notice; bill; card
102	(82, 0, 255)	#5200FF		舞台	stage
103	(163, 255, 0)	#A3FF00		货车；面包车	van
104	(255, 235, 0)	#FFEB00		船；轮船	ship
105	(8, 184, 170)	#08B8AA		喷泉	fountain
106	(133, 0, 255)	#8500FF		传送带；输送带；输送机	conveyer belt; conveyor belt; conveyer; conveyor; transporter
107	(0, 255, 92)	#00FF5C		天篷；顶棚	canopy
108	(184, 0, 255)	#B800FF		洗衣机；自动洗衣机	washer; automatic washer; washing machine
109	(255, 0, 31)	#FF001F		玩具	plaything; toy
110	(0, 184, 255)	#00B8FF		游泳池；游泳浴池；游泳馆	swimming pool; swimming bath; natatorium
111	(0, 214, 255)	#00D6FF		凳子	stool
112	(255, 0, 112)	#FF0070		桶；木桶	barrel; cask
113	(92, 255, 0)	#5CFF00		篮子；提篮	basket; handbasket
114	(0, 224, 255)	#00E0FF		瀑布	waterfall; falls
115	(112, 224, 255)	#70E0FF		帐篷；可折叠的住所	tent; collapsible shelter
116	(70, 184, 160)	#46B8A0		袋子	bag
117	(163, 0, 255)	#A300FF		迷你摩托车；摩托车	minibike; motorbike
118	(153, 0, 255)	#9900FF		摇篮	cradle
119	(71, 255, 0)	#47FF00		烤箱	oven
120	(255, 0, 163)	#FF00A3		球	ball
121	(255, 204, 0)	#FFCC00		食物；实体食品	food; solid food
122	(255, 0, 143)	#FF008F		阶梯；楼梯	step; stair
123	(0, 255, 235)	#00FFEB		水箱；储水池	tank; storage tank
124	(133, 255, 0)	#85FF00		商标；品牌名称；品牌	trade name; brand name; brand; marque
125	(255, 0, 235)	#FF00EB		微波炉；微波炉炉	microwave; microwave oven
126	(245, 0, 255)	#F500FF		锅；花盆	pot; flowerpot
127	(255, 0, 122)	#FF007A		动物；有生命的生物；野兽；畜生；生物	animal; animate being; beast; brute; creature; fauna
128	(255, 245, 0)	#FFF500		自行车	bicycle; bike; wheel; cycle
129	(10, 190, 212)	#0ABED4		湖	lake
130	(214, 255, 0)	#D6FF00		洗碗机；洗碗机	dishwasher; dish washer; dishwashing machine
131	(0, 204, 255)	#00CCFF		屏幕；银幕；投影屏幕	screen; silver screen; projection screen
132	(20, 0, 255)	#1400FF		毛毯；盖子	blanket; cover
133	(255, 255, 0)	#FFFF00		雕塑	sculpture
134	(0, 153, 255)	#0099FF		抽油烟机；排气罩	hood; exhaust hood
135	(0, 41, 255)	#0029FF		壁灯	sconce
136	(0, 255, 204)	#00FFCC		花瓶	vase
137	(41, 0, 255)	#2900FF		交通信号灯；交通信号；红绿灯	traffic light; traffic signal; stoplight
138	(41, 255, 0)	#29FF00		托盘	tray
139	(173, 0, 255)	#AD00FF		垃圾桶；烟灰缸	ashcan; trash can; garbage can; wastebin; ash bin; ash-bin; ashbin; dustbin; trash barrel; trash bin
140	(0, 245, 255)	#00F5FF		风扇	fan
141	(71, 0, 255)	#4700FF		码头；栈桥；船坞	pier; wharf; wharfage; dock
142	(122, 0, 255)	#7A00FF		CRT屏幕	crt screen
143	(0, 255, 184)	#00FFB8		盘子	plate
144	(0, 92, 255)	#005CFF		监视器；监测设备	monitor; monitoring device
145	(184, 255, 0)	#B8FF00		公告栏；布告板	bulletin board; notice board
146	(0, 133, 255)	#0085FF		淋浴	shower
147	(255, 214, 0)	#FFD600		散热器	radiator
148	(25, 194, 194)	#19C2C2		玻璃杯	glass; drinking glass
149	(102, 255, 0)	#66FF00		时钟	clock
150	(92, 0, 255)	#5C00FF		旗帜	flag";

            // Splitting on both CR and LF, with empty entries removed, handles CRLF and LF text
            // alike. It also drops the blank line that follows the opening quote of the verbatim
            // string.
            var lines = rulesText.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                // An exception while parsing a row drops only that row; the remaining rows are
                // still parsed.
                try
                {
                    // Takes the first parenthesized triple of digits on the line. The \s* around
                    // the commas accepts spacing such as "(255 ,82, 0)". A line with no triple,
                    // such as a header row, is skipped.
                    var rgbMatch = System.Text.RegularExpressions.Regex.Match(line, @"\((\d+)\s*,\s*(\d+)\s*,\s*(\d+)\)");
                    if (!rgbMatch.Success) continue;

                    int r = int.Parse(rgbMatch.Groups[1].Value);
                    int g = int.Parse(rgbMatch.Groups[2].Value);
                    int b = int.Parse(rgbMatch.Groups[3].Value);
                    
                    // Each channel is capped at 255 because Color.FromArgb rejects values above
                    // 255; a parsed 300 would become 255. The regex matches digits only, so no
                    // value is negative.
                    r = Math.Min(255, r);
                    g = Math.Min(255, g);
                    b = Math.Min(255, b);

                    // The id is the run of digits at the start of the line; a line that starts any
                    // other way gets id 0.
                    var idMatch = System.Text.RegularExpressions.Regex.Match(line, @"^\d+");
                    int id = idMatch.Success ? int.Parse(idMatch.Value) : 0;

                    // 按制表符分割，提取文字关键字
                    string cleanedLine = System.Text.RegularExpressions.Regex.Replace(line, @"#\w{6}", "");
                    // The hex code is already gone; removing the triple here and then the leading
                    // id leaves only the names. For row 1, "1\t(120, 120,
                    // 120)\t#787878\t\t墙\twall" becomes "1\t\t\t\t墙\twall" here, then
                    // "\t\t\t\t墙\twall".
                    cleanedLine = System.Text.RegularExpressions.Regex.Replace(cleanedLine, @"\(.*?\)", "");
                    // Removing the id stops it from being kept as a keyword.
                    cleanedLine = System.Text.RegularExpressions.Regex.Replace(cleanedLine, @"^\d+", "");
                    
                    // Tabs separate the columns, while the ASCII semicolon, the full-width
                    // semicolon and the slash separate synonyms. Empty pieces from runs of tabs
                    // are dropped. Row 2's "建筑；大厦\tbuilding; edifice" yields 建筑, 大厦, building and
                    // " edifice", which the trim below cleans.
                    var parts = cleanedLine.Split(new[] { '\t', ';', '；', '/' }, StringSplitOptions.RemoveEmptyEntries);

                    var rule = new SegRule();
                    rule.Id = id;
                    rule.Color = Color.FromArgb(r, g, b);
                    
                    foreach (var p in parts)
                    {
                        var kw = p.Trim();
                        // Column header labels are never kept as keywords. Lowercasing changes
                        // only the Latin names; the Chinese names pass through as they are.
                        if (!string.IsNullOrEmpty(kw) && kw != "类别（中文）" && kw != "类别（英文）" && kw != "颜色")
                        {
                            // Keywords are not deduplicated across rules, so one keyword can
                            // belong to several rules: "counter" is in rules 46 and 100, "ground"
                            // in 14 and 95, and "screen" in 59, 64 and 131. Colors repeat too:
                            // rules 7 and 49 both use (140, 140, 140).
                            rule.Keywords.Add(kw.ToLower());
                        }
                    }

                    // A row becomes a rule only if at least one keyword survived. List order
                    // follows the table, so a rule is identified by its Id rather than by its
                    // position.
                    if (rule.Keywords.Count > 0)
                    {
                        _cachedRules.Add(rule);
                    }
                }
                catch
                {
                    // Ignore invalid lines
                }
            }

            // Returns the cached list itself, not a copy.
            return _cachedRules;
        }
    }
}
