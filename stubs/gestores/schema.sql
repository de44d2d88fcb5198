-- Stand-in for the Gestores ERP database schema (the store's PostgreSQL database that the ERP owns).
-- Only the tables the code uses and does not create itself, with only the columns its SQL names,
-- typed as the code reads them. Loaded by up.sh into database gestores after each re-create.
-- Each part appends its own block below, headed by a comment naming the part.

-- == Base: branches, shared catalog, sequences, configuration, products (issue 4) ==

-- GestoresBootstrapService.ReadBranchesAsync (cod_filial read with GetInt32); TorveRa's company read.
create table cad_filiais (
    cod_filial        integer primary key,
    fantasia          varchar(60),
    razao_social      varchar(60),
    cnpj              varchar(18),
    cidade            varchar(60),
    uf                varchar(2),
    cod_municipio     varchar(7),
    regime_tributario varchar(1),
    crt               varchar(1),
    perfil_sped_fiscal varchar(1),
    tipo_atividade    varchar(1),
    insc_estadual     varchar(20),
    logradouro        varchar(60),
    numero            varchar(10),
    bairro            varchar(60),
    sit               varchar(1) default 'A',
    data_ex           timestamp
);

-- GestoresSequenceService (004 and 005), ProductReturnApplicationService.2: operational branch
-- filial_comp registers in the catalog of branch cod_filial.
create table cad_filiais_compartilhar_dados (
    cod_filial  integer not null,
    filial_comp integer not null,
    sit         varchar(1) default 'A',
    primary key (cod_filial, filial_comp)
);

-- FiscalEntryService.Launch ReserveGestoresCodeAsync: last code used per branch and table.
create table seg_tabela (
    cod_filial integer not null,
    tabela     varchar(60) not null,
    seq        integer not null default 0,
    primary key (cod_filial, tabela)
);

-- MixFiscalTokenCaptureService: the branch's MixFiscal integration token.
create table tab_configuracao (
    cod_filial       integer primary key,
    token_mix_fiscal varchar(200)
);

-- Products (ProductReturnApplicationService, ProductTaxDetailsService, FiscalEntryService, FiscalConformanceEvidence):
-- id_produto = cod_filial * 100000 + cod_produto (ProductTaxNormalizationService.5 sequence rule).
create table est_produto (
    id_produto        integer primary key,
    cod_filial        integer not null,
    cod_produto       integer not null,
    desc_produto      varchar(120),
    cod_barra         varchar(20),
    cbarra            varchar(20),
    eantrib           varchar(20),
    ncm               varchar(8),
    cest              varchar(7),
    participa_lei_224_2025 varchar(1),
    id_setor          integer,
    id_unidade        integer,
    id_local          integer,
    id_motivo         integer,
    id_calc_icms      bigint,
    id_figura         bigint,
    id_calc_ibs_cbs   bigint,
    preco_venda       numeric(15,4),
    preco_compra      numeric(15,4),
    preco_custo       numeric(15,4),
    preco_custo_medio numeric(15,4),
    custo_contabil    numeric(15,4),
    usa_rentabilidade varchar(1),
    tipo_rentabilidade varchar(1),
    usa_grade         varchar(1),
    usa_serial        varchar(1),
    controla_lote     varchar(1),
    usa_combustivel   varchar(1),
    possui_quebra_perda varchar(1),
    percentual_perda  numeric(7,4),
    adicionar_perda_estoque varchar(1),
    sit               varchar(1) default 'A',
    inativo           varchar(1) default 'N',
    data_al           date,
    hora_al           time(0),
    use_al            varchar(30),
    data_ex           timestamp,
    unique (cod_filial, cod_produto)
);

-- == end of base block ==

-- == Catalog bridge: brands and tax rules of product registration (issue 8) ==

-- Catalog.GestoresProductRepository: brands listed and created (id = cod_filial * 100000 + cod_marca).
create table est_marca (
    id_marca   integer primary key,
    cod_marca  integer not null,
    cod_filial integer not null,
    desc_marca varchar(60) not null,
    sit        varchar(1) default 'A',
    data_al    date,
    hora_al    time(0),
    use_al     varchar(30),
    data_ex    timestamp
);
alter table est_produto add column id_marca integer;

-- ProductTaxNormalizationService (registration path): the ICMS rule and its UF detail, PIS/COFINS
-- figure, IBS/CBS rule and its NF-e/NFC-e details (id = cod_filial digits then the code).
create table cal_icms (
    id_calc_icms   bigint primary key,
    cod_calc_icms  integer not null,
    cod_filial     integer not null,
    desc_calc_icms varchar(120),
    cenario_mix    varchar(30),
    sit            varchar(1) default 'A',
    data_in        date,
    hora_in        time(0),
    use_in         varchar(30),
    data_ex        timestamp
);
create table cal_icms_uf (
    id_calc_uf     bigint primary key,
    cod_calc_uf    integer not null,
    id_calc_icms   bigint not null,
    cod_filial     integer not null,
    uf_origem      varchar(2),
    uf_destino     varchar(2),
    cfop           varchar(4) not null,
    tipo           varchar(1),
    id_sub_tipo    integer,
    cst            varchar(3),
    csosn          varchar(3),
    aliq_icms      numeric(7,4),
    aliq_reducao   numeric(7,4),
    pfcp           numeric(7,4),
    mva            numeric(7,4),
    aliq_icms_st   numeric(7,4),
    st_reducao     numeric(7,4),
    modbc          varchar(2),
    cbenef         varchar(10),
    aliq_icms_diferido   numeric(7,4),
    aliq_icms_monofasico numeric(7,4),
    ccredpresumido varchar(10),
    pcredpresumido numeric(7,4),
    calcular_icms_desonerado varchar(1),
    sit            varchar(1) default 'A',
    data_in        date,
    hora_in        time(0),
    use_in         varchar(30),
    data_ex        timestamp
);
create table fis_figura (
    id_figura          bigint primary key,
    cod_figura         integer not null,
    cod_filial         integer not null,
    desc_figura        varchar(120),
    cst_venda          varchar(2),
    aliq_pis           numeric(7,4),
    aliq_cofins        numeric(7,4),
    nat_rec            varchar(3),
    cst_venda_suframa  varchar(2),
    nat_rec_suf        varchar(3),
    cst_dev_fornecedor varchar(2),
    cst_dev_cliente    varchar(2),
    nat_rec_dev        varchar(3),
    cst_compra_j       varchar(2),
    aliq_cred_j_pis    numeric(7,4),
    aliq_cred_j_cofins numeric(7,4),
    tp_cred_pj         varchar(3),
    cst_compra_f       varchar(2),
    aliq_cred_f_pis    numeric(7,4),
    aliq_cred_f_cofins numeric(7,4),
    tp_cred_pf         varchar(3),
    tp_cred_dev        varchar(3),
    sit                varchar(1) default 'A',
    data_in            date,
    hora_in            time(0),
    use_in             varchar(30),
    data_ex            timestamp
);
create table cal_ibs_cbs (
    id_calc_ibs_cbs   bigint primary key,
    cod_calc_ibs_cbs  integer not null,
    cod_filial        integer not null,
    desc_calc_ibs_cbs varchar(120),
    uf_origem         varchar(2),
    cst_ibs_cbs       varchar(3),
    classtrib         varchar(6),
    aliq_ibs_estadual numeric(7,4), reducao_ibs_estadual numeric(7,4),
    aliq_ibs_municipal numeric(7,4), reducao_ibs_municipal numeric(7,4),
    aliq_cbs numeric(7,4), reducao_cbs numeric(7,4),
    cstreg varchar(3), cclasstribreg varchar(6),
    paliqefetregibsuf numeric(7,4), paliqefetregibsmun numeric(7,4), paliqefetregcbs numeric(7,4),
    sit               varchar(1) default 'A',
    data_in           date,
    hora_in           time(0),
    use_in            varchar(30),
    data_ex           timestamp
);
create table cal_ibs_cbs_nfe (like cal_ibs_cbs);
alter table cal_ibs_cbs_nfe drop column cod_calc_ibs_cbs, drop column desc_calc_ibs_cbs,
    add column id_ibs_cbs_nfe bigint primary key, add column cod_ibs_cbs_nfe integer not null,
    add column uf_destino varchar(2), add column tipo varchar(1), add column id_sub_tipo integer;
create table cal_ibs_cbs_nfce (like cal_ibs_cbs);
alter table cal_ibs_cbs_nfce drop column cod_calc_ibs_cbs, drop column desc_calc_ibs_cbs,
    add column id_ibs_cbs_nfce bigint primary key, add column cod_ibs_cbs_nfce integer not null,
    add column tipo_documento varchar(2);

-- == end of catalog bridge block ==

-- == SPED 0200 sends (MivaNia Sped0200SendRequestService) ==
-- Units of measure (0190, the product's unid_inv) and a product's other selling units with their
-- factor (0220); stock per branch (qtde_estoque); suppliers linked to products (0150 participants).
-- est_produto_mult_unid and est_fornecedor carry the columns fiscal entry's SQL names too.
create table if not exists cad_unidade (
    id_unidade  integer primary key,
    cod_unidade integer not null,
    cod_filial  integer not null,
    sigla       varchar(6) not null,
    descricao   varchar(60)
);
create table if not exists est_produto_mult_unid (
    id_produto integer not null,
    cod_filial integer not null,
    cod_barra  varchar(20),
    id_unidade integer,
    fator      numeric(15,4)
);
create table if not exists est_estoque (
    id_estoque integer primary key,
    id_produto integer not null,
    cod_filial integer not null,
    quantidade numeric(15,4)
);
create table if not exists cad_pessoa (
    id_pessoa     bigint primary key,
    nome          varchar(60),
    cnpj_cpf      varchar(18),
    insc_estadual varchar(20),
    cod_municipio varchar(7),
    sit           varchar(1) default 'A'
);
create table if not exists est_fornecedor (
    id_estfornecedor  integer primary key,
    cod_estfornecedor integer,
    id_produto        integer not null,
    cod_filial        integer not null,
    id_pessoa         bigint not null,
    valor_unitario    numeric(15,4),
    data              date,
    ultima_compra     date,
    quantidade        numeric(15,4),
    origem_mxf_fiscal varchar(30),
    nota_fiscal       varchar(20)
);
-- == end of SPED 0200 block ==

-- == Fiscal documents: C100/C170 sends (MivaNia FiscalDocumentSendService) ==
-- Entry notes and their items, only the columns the send reads. Written as add-column-if-not-exists
-- so the fiscal entry block (which inserts many more columns) may stand before or after this one.
create table if not exists mv_nota_entrada (id_nota_ent bigint primary key);
alter table mv_nota_entrada
    add column if not exists cod_filial integer,
    add column if not exists numero integer,
    add column if not exists modelo varchar(2),
    add column if not exists serie varchar(3),
    add column if not exists data_emissao date,
    add column if not exists chave varchar(44),
    add column if not exists total_nota numeric(15,2),
    add column if not exists sit varchar(1) default 'A',
    add column if not exists situacao_documento varchar(2),
    add column if not exists id_pessoa integer;
create table if not exists mv_nota_entrada_itens (id_item bigint primary key);
alter table mv_nota_entrada_itens
    add column if not exists id_nota_ent bigint,
    add column if not exists item integer,
    add column if not exists cod_item varchar(60),
    add column if not exists desc_item varchar(120),
    add column if not exists cfop varchar(4),
    add column if not exists quantidade numeric(15,4),
    add column if not exists total numeric(15,2),
    add column if not exists cst_icms varchar(3),
    add column if not exists p_compra numeric(15,4),
    add column if not exists p_custo numeric(15,4);
-- == end of fiscal documents block ==
